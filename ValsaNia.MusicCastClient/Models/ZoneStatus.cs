using System.Text.Json.Serialization;

namespace ValsaNia.MusicCastClient.Models;

/// <summary>{zone}/getStatus</summary>
public sealed class ZoneStatus
{
    [JsonPropertyName("power")] public string? Power { get; set; }
    /// <summary>
    /// This is the device's own scale, bounded by MaxVolume, and SetVolumeAsync takes the same
    /// integer scale.
    /// </summary>
    [JsonPropertyName("volume")] public int Volume { get; set; }
    [JsonPropertyName("mute")] public bool Mute { get; set; }
    [JsonPropertyName("max_volume")] public int MaxVolume { get; set; }
    [JsonPropertyName("input")] public string Input { get; set; } = "";
    [JsonPropertyName("sound_program")] public string? SoundProgram { get; set; }
    /// <summary>
    /// Null when the zone does not report an enhancer.
    /// </summary>
    [JsonPropertyName("enhancer")] public bool? Enhancer { get; set; }
    /// <summary>
    /// Null when the zone has no tone control in its status.
    /// </summary>
    [JsonPropertyName("tone_control")] public ToneControl? ToneControl { get; set; }
}

public sealed class ToneControl
{
    [JsonPropertyName("bass")] public int Bass { get; set; }
    [JsonPropertyName("treble")] public int Treble { get; set; }
}
