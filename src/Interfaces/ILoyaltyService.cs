using System;

#nullable enable
namespace Plugin.App.Interfaces;

/// <summary>
/// Reads clients' loyalty tags.
/// </summary>
public interface ILoyaltyService
{
    /// <summary>The client's tag, or null when it has none.</summary>
    string? GetClientTag(Guid clientId);
}
