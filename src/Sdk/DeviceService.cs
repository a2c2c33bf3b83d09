using System;
using System.Security.Cryptography;
using System.Text;
using TerminalService.Sdk.Interfaces;

#nullable enable
namespace TerminalService.Sdk.Services;

/// <inheritdoc cref="IDeviceService"/>
public sealed class DeviceService : IDeviceService
{
    /// <summary>Derived from the machine's name.</summary>
    public Guid TryGetDeviceGuid() => new(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
}
