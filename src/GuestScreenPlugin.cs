/*
 * Builds the plug-in's object graph once. It reads GuestScreenConfig.json from its own assembly's
 * folder and passes the settings, the host services taken from PluginContext, and its own cache
 * and logger into the queue service. PluginContext must be set before construction, because the
 * constructor reads it. The plug-in owns everything it creates here and releases it in Dispose.
 */
using System.IO;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces.ElectronicQueue;
using Plugin.App.Models.Config;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using Serilog.Core;
using TerminalService.Sdk.Services;

#nullable enable
namespace Plugin.App;

/// <summary>
/// The plug-in the host creates once it has set <see cref="PluginContext"/>; it starts the electronic queue.
/// </summary>
public sealed class GuestScreenPlugin : IFrontPlugin
{
    private readonly Logger _logger;
    private readonly MemoryCache _memoryCache = new(new MemoryCacheOptions());
    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
    private readonly EqContextService _eqContextService;

    /// <summary>The electronic queue for the guest screen.</summary>
    public IEqContextService EqContext => _eqContextService;

    public GuestScreenPlugin()
    {
        _logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Console().CreateLogger();
        // The settings file must already exist beside the assembly, because
        // RemoteConfigurationService reads it in its constructor and then watches it.
        _configurationService = new(Path.Combine(Path.GetDirectoryName(typeof(GuestScreenPlugin).Assembly.Location)!,
            "GuestScreenConfig.json"));
        _eqContextService = new(_configurationService, new GeneralConstantsService(), PluginContext.Notifications,
            PluginContext.Operations, new LoyaltyService(_configurationService), new DeviceService(),
            new CachingService(new MemoryCacheProvider(_memoryCache)), _logger);
    }

    public void Dispose()
    {
        // The queue service goes first, because it uses the settings, cache and logger disposed
        // after it.
        _eqContextService.Dispose();
        _configurationService.Dispose();
        _memoryCache.Dispose();
        _logger.Dispose();
    }
}
