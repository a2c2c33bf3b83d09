using Newtonsoft.Json.Linq;

#nullable enable
namespace Plugin.App.Models.Config;

/// <summary>
/// The guest screen's settings.
/// </summary>
public sealed class GuestScreenConfig
{
    /// <summary>The static electronic queue settings, kept as given.</summary>
    public JObject ElectronicQueue { get; set; } = new();

    /// <summary>The loyalty server's address.</summary>
    public string LoyaltyServerUrl { get; set; } = "";
}
