using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace ValsaNia.MusicCastClient.Discovery;

/// <summary>
/// Turns SSDP MediaRenderer answers into MusicCast devices: reads the UPnP description at LOCATION
/// and keeps only devices that list the Yamaha Extended Control service.
/// </summary>
public sealed class MusicCastDiscovery(ILogger? logger = null) : IDisposable
{
    private static readonly XNamespace Upnp = "urn:schemas-upnp-org:device-1-0";
    private static readonly XNamespace Yamaha = "urn:schemas-yamaha-com:device-1-0";
    /// <summary>
    /// The 5-second limit bounds each description fetch, so one silent device cannot stall
    /// discovery for long.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public async Task<MusicCastDiscoveredDevice?> GetDeviceFromSsdpResponseAsync(string responseText, string ipAddress, CancellationToken cancellationToken)
    {
        // With Multiline, each header line is tried, and the trailing \s* also takes the \r of
        // CRLF lines.
        var location = Regex.Match(responseText, @"^LOCATION:\s*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (!location.Success || !Uri.TryCreate(location.Groups[1].Value, UriKind.Absolute, out var descriptionUri))
            return null;

        // Failures become a debug log and null. Once cancellation is requested, the filter lets
        // the exception propagate.
        try
        {
            var description = XDocument.Parse(await _http.GetStringAsync(descriptionUri, cancellationToken).ConfigureAwait(false));
            var device = description.Root?.Element(Upnp + "device");
            var urlBase = description.Descendants(Yamaha + "X_URLBase").FirstOrDefault()?.Value;
            // X_yxcControlURL marks a MusicCast device. Plain UPnP renderers without it give null.
            var isMusicCast = description.Descendants(Yamaha + "X_yxcControlURL").Any();
            if (device is null || !isMusicCast)
                return null;

            // The X_URLBase authority keeps any non-default port. Without a usable base URL, the
            // SSDP sender's IP on port 80 is used.
            var controlHost = Uri.TryCreate(urlBase, UriKind.Absolute, out var baseUri) ? baseUri.Authority : ipAddress;
            // A failing getDeviceInfo makes the whole result null through the catch below.
            using var client = new MusicCast(controlHost, logger);
            var info = await client.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            return new MusicCastDiscoveredDevice
            {
                UniqueId = device.Element(Upnp + "UDN")?.Value,
                IpAddress = ipAddress,
                ControlHost = controlHost,
                Manufacturer = device.Element(Upnp + "manufacturer")?.Value ?? "Yamaha Corporation",
                ModelName = device.Element(Upnp + "modelName")?.Value ?? info?.ModelName ?? "",
                FriendlyName = device.Element(Upnp + "friendlyName")?.Value ?? info?.ModelName ?? "",
                MacAddress = NormalizeMacAddress(info?.DeviceId)
            };
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested)
        {
            logger?.LogDebug(e, "Could not read the MusicCast description at {Location}.", descriptionUri);
            return null;
        }
    }

    /// <summary>
    /// The device_id of getDeviceInfo is the MAC as 12 hex digits; it becomes "AA:BB:CC:DD:EE:FF".
    /// Anything else gives null.
    /// </summary>
    public static string? NormalizeMacAddress(string? deviceId)
    {
        // Example: "001122aabbcc" and "00-11-22-aa-bb-cc" both become "00:11:22:AA:BB:CC".
        var hex = deviceId?.Replace(":", "").Replace("-", "").ToUpperInvariant();
        if (hex is null || !Regex.IsMatch(hex, "^[0-9A-F]{12}$"))
            return null;
        return string.Join(':', Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    public void Dispose() => _http.Dispose();
}
