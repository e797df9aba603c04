using System.Text.Json;

namespace ValsaNia.MusicCastClient.Events;

/// <summary>
/// One UDP event datagram from the device, e.g. {"main":{"volume":40},"device_id":"..."}.
/// </summary>
public sealed class MusicCastEvent
{
    public required JsonElement Content { get; init; }

    /// <summary>Any change reported for the main zone (power, volume, mute, input, ...).</summary>
    public bool MainStatusUpdated => Content.TryGetProperty("main", out var main) && main.ValueKind == JsonValueKind.Object;

    public bool SystemStatusUpdated => Content.TryGetProperty("system", out var system) && system.ValueKind == JsonValueKind.Object;

    public bool NetUsbPlayInfoUpdated =>
        Content.TryGetProperty("netusb", out var netUsb) && netUsb.ValueKind == JsonValueKind.Object &&
        netUsb.TryGetProperty("play_info_updated", out var updated) && updated.ValueKind == JsonValueKind.True;
}
