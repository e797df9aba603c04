using System.Text.Json.Serialization;

namespace ValsaNia.MusicCastClient.Models;

/// <summary>system/getFeatures</summary>
public sealed class FeaturesResponse
{
    /// <summary>
    /// Lists missing from the JSON stay null rather than empty.
    /// </summary>
    [JsonPropertyName("system")] public SystemFeatures? System { get; set; }
    [JsonPropertyName("zone")] public List<ZoneFeatures>? Zone { get; set; }
}

public sealed class SystemFeatures
{
    [JsonPropertyName("input_list")] public List<InputFeature>? InputList { get; set; }
}

public sealed class InputFeature
{
    /// <summary>
    /// A missing id deserializes as an empty string, not null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

public sealed class ZoneFeatures
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("func_list")] public List<string>? FuncList { get; set; }
    [JsonPropertyName("sound_program_list")] public List<string>? SoundProgramList { get; set; }
    /// <summary>
    /// Each entry gives the range of the setting named by its Id.
    /// </summary>
    [JsonPropertyName("range_step")] public List<RangeStep>? RangeStep { get; set; }
}

public sealed class RangeStep
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("min")] public double Min { get; set; }
    [JsonPropertyName("max")] public double Max { get; set; }
    /// <summary>
    /// Example: min 0, max 10 and step 0.5 allow 21 values.
    /// </summary>
    [JsonPropertyName("step")] public double Step { get; set; }
}
