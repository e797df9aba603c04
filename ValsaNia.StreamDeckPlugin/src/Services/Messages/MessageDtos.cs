/*
 * Defines the JSON shapes, handled with System.Text.Json, for lists of device inputs, presets,
 * components and Dirac profiles, a request payload for sound controls, and the state of one sound
 * control. The list results fix camelCase property names and start with empty strings and empty
 * arrays, so a field absent from the JSON leaves an empty value rather than null.
 */
using System.Text.Json.Serialization;
using ValsaNia.StreamDeckPlugin.Services;

namespace ValsaNia.StreamDeckPlugin.Services.Messages;

internal class InputListResult
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("inputs")] public InputSourceState[] Inputs { get; set; } = Array.Empty<InputSourceState>();
}

internal class PresetsListResult
{
    [JsonPropertyName("presets")] public PresetInfo[] Presets { get; set; } = Array.Empty<PresetInfo>();
}

internal class ComponentsListResult
{
    [JsonPropertyName("components")] public ComponentInfo[] Components { get; set; } = Array.Empty<ComponentInfo>();
}

internal class DiracProfileListResult
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("profiles")] public DiracProfileInfo[] Profiles { get; set; } = Array.Empty<DiracProfileInfo>();
}

/// <summary>
/// Nullable members stay null unless supplied, while ComponentType falls back to "Amplifier" when
/// the input omits it.
/// </summary>
internal sealed class SoundControlPayload
{
    public string? DeviceId { get; set; }
    public string? ExpectedDeviceId { get; set; }
    public string ComponentType { get; set; } = "Amplifier";
    public string? ControlId { get; set; }
    public double? Value { get; set; }
    public string? OptionId { get; set; }
    public int? Steps { get; set; }
}

internal sealed record SoundControlState(
    string Id,
    string Name,
    string Kind,
    double Value,
    double Minimum,
    double Maximum,
    double Step,
    string Unit,
    bool IsEnabled)
{
    /// <summary>
    /// These three members are left out of serialized output while null, so a control without
    /// options writes only its positional fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CommonType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl.SoundControlOption[]? Options { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SelectedOptionId { get; init; }
}
