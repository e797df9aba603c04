/*
 * Routes each raw JSON request from a Stream Deck client. The api.version and action-list requests
 * are answered here, and every other type is passed unparsed to the API version object that
 * matches the request's apiVersion, which works through the shared protocol operations. The same
 * version lookup builds the device, preset and event messages that are pushed without a request.
 * Requests with unreadable JSON still reach a version object, because a parse failure falls back
 * to version 1 and a null type.
 */
using System.Text.Json;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.StreamDeckPlugin.Services.Api;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Answers api.version and the action catalog itself and hands every other request to the API
/// version it asks for (the newest one when it asks for none this server speaks).
/// </summary>
internal sealed class StreamDeckMessageHandler(
    IEnumerable<IStreamDeckApiVersion> apiVersions,
    IStreamDeckProtocolOperations operations,
    IStreamDeckStateService stateService,
    IPresetsService presetsService,
    IAudioComponentManager componentManager,
    IAudioComponentCapabilitiesResolver capabilities) : IStreamDeckMessageHandler
{
    /// <summary>Each request type and the capability a device needs for it (null: no device needed).</summary>
    private static readonly (string Type, Type? Capability)[] Catalog =
    [
        (MessageTypes.VolumeSet, typeof(IVolumeControlCapability)),
        (MessageTypes.VolumeAdjust, typeof(IVolumeControlCapability)),
        (MessageTypes.VolumeMute, typeof(IVolumeControlCapability)),
        (MessageTypes.TransportPlay, typeof(IPlaybackControlCapability)),
        (MessageTypes.TransportPause, typeof(IPlaybackControlCapability)),
        (MessageTypes.TransportToggle, typeof(IPlaybackControlCapability)),
        (MessageTypes.TransportNext, typeof(IPlaybackControlCapability)),
        (MessageTypes.TransportPrevious, typeof(IPlaybackControlCapability)),
        (MessageTypes.TransportToggleLike, typeof(IToggleLikeSongCapability)),
        (MessageTypes.InputList, typeof(IInputSelectionCapability)),
        (MessageTypes.InputSet, typeof(IInputSelectionCapability)),
        (MessageTypes.DiracProfileList, typeof(IDiracProfileCapability)),
        (MessageTypes.DiracProfileActivate, typeof(IDiracProfileCapability)),
        (MessageTypes.SoundControlsList, typeof(ISoundControlCapability)),
        (MessageTypes.SoundControlSet, typeof(ISoundControlCapability)),
        (MessageTypes.SoundControlAdjust, typeof(ISoundControlCapability)),
        (MessageTypes.SoundControlToggle, typeof(ISoundControlCapability)),
        (MessageTypes.PresetsList, null),
        (MessageTypes.PresetExecute, null),
        (MessageTypes.DevicesList, null),
        (MessageTypes.ComponentsList, null),
        (MessageTypes.AppShow, null),
    ];

    /// <summary>
    /// The raw text is parsed twice, once for the version and once for type and id, and a failure
    /// in either parse does not throw.
    /// </summary>
    public Task<string> HandleMessageAsync(string jsonMessage)
    {
        var apiVersion = GetRequestedApiVersion(jsonMessage);
        var (type, correlationId) = ReadTypeAndId(jsonMessage);
        // For api.version, version is the highest registered number and supportedVersions lists
        // all of them in ascending order; with versions 2 and 1 registered that gives 2 and [1,
        // 2], while the envelope's apiVersion still echoes the requested one.
        return type switch
        {
            MessageTypes.ApiVersion => Task.FromResult(Envelope(MessageTypes.ApiVersion, correlationId, apiVersion, new
            {
                version = apiVersions.Max(v => v.Version),
                supportedVersions = apiVersions.Select(v => v.Version).Order().ToArray()
            })),
            MessageTypes.ActionsList or MessageTypes.ActionsListV2 => GetActionsListMessageAsync(apiVersion, correlationId),
            _ => GetVersion(apiVersion).HandleMessageAsync(jsonMessage, operations)
        };
    }

    /// <summary>
    /// Pushed without a correlation id; the device states are read afresh on each call.
    /// </summary>
    public async Task<string> GetDeviceListMessageAsync(int apiVersion = 1) =>
        GetVersion(apiVersion).CreateEventMessage(StreamDeckProtocolEvent.DevicesList,
            new { devices = await stateService.GetAllDeviceStatesAsync() });

    /// <summary>
    /// Runs synchronously and only wraps the result in a Task; each preset is reduced to its id and
    /// name.
    /// </summary>
    public Task<string> GetPresetsListMessageAsync(string? correlationId = null, int apiVersion = 1) =>
        Task.FromResult(GetVersion(apiVersion).CreateEventMessage(StreamDeckProtocolEvent.PresetsList,
            new PresetsListResult { Presets = [.. presetsService.GetPresets().Select(p => new PresetInfo(p.Id, p.Name))] },
            correlationId));

    /// <summary>
    /// Replies with the ActionsListV2 type whichever of the two list request types came in.
    /// </summary>
    public Task<string> GetActionsListMessageAsync(int apiVersion = 1, string? correlationId = null)
    {
        var components = componentManager.ActiveComponents ?? [];
        // For each catalog entry, deviceIds is null when no device is needed and otherwise lists
        // the active components that have an enabled capability of the required type. A component
        // whose volume capability has CapabilityEnabled false is left out, and an entry that no
        // component supports gets an empty array rather than null. A null component list or
        // capability list counts as empty.
        var actions = Catalog.Select(action => new
        {
            type = action.Type,
            deviceIds = action.Capability is null
                ? null
                : components.Where(c => (capabilities.GetCapabilitiesFor(c) ?? [])
                    .Any(capability => action.Capability.IsInstanceOfType(capability) && capability.CapabilityEnabled))
                    .Select(c => c.Id).ToArray()
        }).ToArray();
        return Task.FromResult(Envelope(MessageTypes.ActionsListV2, correlationId, apiVersion, new { actions }));
    }

    /// <summary>
    /// Falls back to 1 when the text is not JSON, the root is not an object, apiVersion is missing,
    /// or it is a number that is not an integer fitting an int, such as 2.5.
    /// </summary>
    public int GetRequestedApiVersion(string jsonMessage)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonMessage);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("apiVersion", out var version)
                && version.TryGetInt32(out var number) ? number : 1;
        }
        catch (JsonException)
        {
            return 1;
        }
    }

    public string CreateEventMessage(int apiVersion, StreamDeckProtocolEvent protocolEvent, object? payload = null, string? correlationId = null) =>
        GetVersion(apiVersion).CreateEventMessage(protocolEvent, payload, correlationId);

    /// <summary>
    /// An unregistered number falls back to the newest version, so a request for 9 when only 1 and
    /// 2 exist is handled by version 2; this also covers the default of 1 when version 1 is not
    /// registered.
    /// </summary>
    private IStreamDeckApiVersion GetVersion(int apiVersion) =>
        apiVersions.FirstOrDefault(v => v.Version == apiVersion) ?? apiVersions.MaxBy(v => v.Version)!;

    /// <summary>
    /// A root that is not an object, a missing property or a non-string value yields null for that
    /// field; a null type then falls to the default branch of HandleMessageAsync.
    /// </summary>
    private static (string? Type, string? Id) ReadTypeAndId(string jsonMessage)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonMessage);
            var root = document.RootElement;
            return root.ValueKind != JsonValueKind.Object ? (null, null) : (Read(root, "type"), Read(root, "id"));
        }
        catch (JsonException)
        {
            return (null, null);
        }

        static string? Read(JsonElement root, string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Entries whose value is null are dropped before serializing, so a reply without a correlation
    /// id carries no id key at all; success is always true here.
    /// </summary>
    private static string Envelope(string type, string? correlationId, int apiVersion, object payload) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = type,
            ["id"] = correlationId,
            ["apiVersion"] = apiVersion,
            ["success"] = true,
            ["payload"] = payload,
        }.Where(pair => pair.Value is not null).ToDictionary(), WebSocketMessage.SerializerOptions);
}
