using System;

#nullable enable
namespace TerminalService.Sdk.Interfaces;

public interface IDeviceService
{
    /// <summary>This device's id, the same across restarts.</summary>
    Guid TryGetDeviceGuid();
}
