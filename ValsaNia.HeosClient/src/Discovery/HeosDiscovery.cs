using System.Xml.Linq;

namespace ValsaNia.HeosClient.Discovery;

/// <summary>A HEOS player found by SSDP, with what its device description says.</summary>
public class HeosDiscoveredDevice
{
    public string IpAddress { get; init; } = "";
    public string? MacAddress { get; init; }
    public string Manufacturer { get; init; } = "";
    public string ModelName { get; init; } = "";
    public string FriendlyName { get; init; } = "";
}

/// <summary>
/// Reads SSDP replies to ST urn:schemas-denon-com:device:ACT-Denon:1 (the search itself is the
/// host's ISsdpDiscoveryService) and the UPnP device description their LOCATION names, or the
/// one a player serves at an address.
/// </summary>
public static class HeosDiscovery
{
    public const string SearchTarget = "urn:schemas-denon-com:device:ACT-Denon:1";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static bool IsHeosSsdpResponse(string? responseText)
        => responseText is not null && responseText.Contains(SearchTarget, StringComparison.OrdinalIgnoreCase);

    public static async Task<HeosDiscoveredDevice?> GetDeviceFromSsdpResponseAsync(string responseText, string ipAddress, CancellationToken cancellationToken = default)
    {
        var location = responseText.Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))?[9..].Trim();
        return Uri.TryCreate(location, UriKind.Absolute, out var uri)
            ? await ReadDescriptionAsync(uri, ipAddress, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>Identifies the player at an address from the description it serves on port 60006; null when none answers.</summary>
    public static Task<HeosDiscoveredDevice?> GetDeviceAsync(string address, CancellationToken cancellationToken = default)
        => ReadDescriptionAsync(new UriBuilder("http", address, 60006, "/upnp/desc/aios_device/aios_device.xml").Uri, address, cancellationToken);

    private static async Task<HeosDiscoveredDevice?> ReadDescriptionAsync(Uri uri, string ipAddress, CancellationToken cancellationToken)
    {
        try
        {
            var document = XDocument.Parse(await Http.GetStringAsync(uri, cancellationToken).ConfigureAwait(false));
            string? Element(params string[] names) => document.Descendants()
                .FirstOrDefault(e => names.Contains(e.Name.LocalName) && !e.HasElements)?.Value.Trim();
            return new HeosDiscoveredDevice
            {
                IpAddress = ipAddress,
                MacAddress = Element("lanMac", "wlanMac", "macAddress"),
                Manufacturer = Element("manufacturer") ?? "",
                ModelName = Element("modelName") ?? "",
                FriendlyName = Element("friendlyName") ?? "",
            };
        }
        catch (Exception e) when (e is HttpRequestException or System.Xml.XmlException
            || e is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
