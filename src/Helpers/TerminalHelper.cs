using LazyCache;
using Resto.Front.Api;

#nullable enable
namespace Plugin.App.Helpers;

public static class TerminalHelper
{
    /// <summary>
    /// Whether the host terminal is its group's main terminal; the answer is kept in the cache.
    /// </summary>
    public static bool IsMainTerminal(IOperationService operationService, IAppCache appCache)
        => appCache.GetOrAdd(nameof(IsMainTerminal),
            () => operationService.GetHostTerminalId() == operationService.GetMainTerminalId());
}
