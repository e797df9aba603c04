using System.Text.Json.Serialization;

namespace ValsaNia.MusicCastClient.Models;

/// <summary>One entry of netusb/getPresetInfo's preset_info list; its position is the preset number.</summary>
public sealed class PresetInfo
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("albumart_url")] public string? AlbumArtUrl { get; set; }
}
