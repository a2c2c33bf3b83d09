/*
 * Fetches a client's tag with a blocking HTTP GET to tags/<client id> under the configured server
 * address. The address is read from the current settings on each call, so an edited file applies
 * to the next request. A 404 yields null, and any other failure status throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.Sdk.Services;

#nullable enable
namespace Plugin.App.Services;

/// <summary>
/// Asks the loyalty server at the address in <see cref="GuestScreenConfig"/> for a client's tag.
/// </summary>
public sealed class LoyaltyService : ILoyaltyService
{
    private readonly HttpClient _httpClient = new();
    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;

    public LoyaltyService(RemoteConfigurationService<GuestScreenConfig> configurationService)
    {
        _configurationService = configurationService;
    }

    /// <inheritdoc/>
    public string? GetClientTag(Guid clientId)
    {
        var url = new Uri(new Uri(_configurationService.Get().LoyaltyServerUrl), $"tags/{clientId}");
        using var response = _httpClient.Send(new HttpRequestMessage(HttpMethod.Get, url));

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        using var reader = new StreamReader(response.EnsureSuccessStatusCode().Content.ReadAsStream());
        return reader.ReadToEnd();
    }
}
