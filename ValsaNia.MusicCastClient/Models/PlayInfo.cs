using System.Text.Json.Serialization;

namespace ValsaNia.MusicCastClient.Models;

/// <summary>netusb/getPlayInfo</summary>
public sealed class PlayInfo
{
    /// <summary>
    /// Missing strings stay empty, so callers can compare them without null checks.
    /// </summary>
    [JsonPropertyName("input")] public string Input { get; set; } = "";
    [JsonPropertyName("playback")] public string Playback { get; set; } = "";
    [JsonPropertyName("artist")] public string Artist { get; set; } = "";
    [JsonPropertyName("track")] public string Track { get; set; } = "";
    /// <summary>
    /// Null when the device reports no album art.
    /// </summary>
    [JsonPropertyName("albumart_url")] public string? AlbumArtUrl { get; set; }
}
