/*
 * Records that make up the JSON payloads sent to Stream Deck clients: device states, input
 * sources, presets, components and Dirac profiles. Each property's JsonPropertyName fixes its key,
 * so the wire names stay as written whatever naming policy the serializer options carry.
 */
using System.Text.Json.Serialization;

namespace ValsaNia.StreamDeckPlugin.Services.Messages;

/// <summary>
/// State of one active component. Volume fields stay null when it has no volume control or is not
/// connected; ActiveInputId when it has no input selection.
/// </summary>
internal sealed record DeviceState(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("brand")] string Brand,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("componentTypes")] string[] ComponentTypes,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("volume")] double? Volume,
    [property: JsonPropertyName("isMuted")] bool? IsMuted,
    [property: JsonPropertyName("minVolume")] double? MinVolume,
    [property: JsonPropertyName("maxVolume")] double? MaxVolume,
    [property: JsonPropertyName("activeInputId")] string? ActiveInputId);

/// <summary>
/// One input of a component; IsActive is true for the source whose Id equals the component's active
/// input id.
/// </summary>
internal sealed record InputSourceState(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("isActive")] bool IsActive);

/// <summary>
/// A preset reduced to its id and name, as sent in the presets list.
/// </summary>
internal sealed record PresetInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// A component's id, name, component types and active flag, without the volume and input fields
/// that DeviceState carries.
/// </summary>
internal sealed record ComponentInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("componentTypes")] string[] ComponentTypes,
    [property: JsonPropertyName("isActive")] bool IsActive);

/// <summary>
/// Name and Value are separate fields; IsActive flags a profile as the active one.
/// </summary>
internal sealed record DiracProfileInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("isActive")] bool IsActive);
