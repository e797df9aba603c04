/*
 * Translates WebSocket text into protocol operations and back for version 1 of the protocol.
 * HandleMessageAsync parses the JSON, looks its type up in a fixed table and stamps the time it
 * was received. It then hands the request to IStreamDeckProtocolOperations and serializes the
 * response. Bad JSON, unknown types and operations that throw all yield a failure reply instead of
 * an exception. CreateEventMessage builds pushed messages in the same envelope. Both writers drop
 * null entries, so fields such as "id", "error" and "payload" appear only when they have a value.
 */
using System.Text.Json;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin.Services.Api;

/// <summary>
/// Protocol version 1: requests {"type", "id", "apiVersion", "payload"}; every reply carries the
/// request's id, "success", "error" when it failed and "payload" when it holds data.
/// </summary>
internal sealed class StreamDeckApiV1(TimeProvider timeProvider) : IStreamDeckApiVersion
{
    /// <summary>
    /// The lookup is ordinal, so type names must match case exactly. A type missing from this table
    /// gets an "unknown message type" reply and never reaches the operations, which includes
    /// event-only types such as device updates.
    /// </summary>
    private static readonly Dictionary<string, StreamDeckProtocolOperation> Operations = new(StringComparer.Ordinal)
    {
        [MessageTypes.SoundControlsList] = StreamDeckProtocolOperation.SoundControlsList,
        [MessageTypes.SoundControlSet] = StreamDeckProtocolOperation.SoundControlSet,
        [MessageTypes.SoundControlAdjust] = StreamDeckProtocolOperation.SoundControlAdjust,
        [MessageTypes.SoundControlToggle] = StreamDeckProtocolOperation.SoundControlToggle,
        [MessageTypes.VolumeSet] = StreamDeckProtocolOperation.VolumeSet,
        [MessageTypes.VolumeAdjust] = StreamDeckProtocolOperation.VolumeAdjust,
        [MessageTypes.VolumeMute] = StreamDeckProtocolOperation.VolumeMute,
        [MessageTypes.TransportPlay] = StreamDeckProtocolOperation.TransportPlay,
        [MessageTypes.TransportPause] = StreamDeckProtocolOperation.TransportPause,
        [MessageTypes.TransportToggle] = StreamDeckProtocolOperation.TransportToggle,
        [MessageTypes.TransportNext] = StreamDeckProtocolOperation.TransportNext,
        [MessageTypes.TransportPrevious] = StreamDeckProtocolOperation.TransportPrevious,
        [MessageTypes.TransportToggleLike] = StreamDeckProtocolOperation.TransportToggleLike,
        [MessageTypes.InputSet] = StreamDeckProtocolOperation.InputSet,
        [MessageTypes.InputList] = StreamDeckProtocolOperation.InputList,
        [MessageTypes.PresetsList] = StreamDeckProtocolOperation.PresetsList,
        [MessageTypes.PresetExecute] = StreamDeckProtocolOperation.PresetExecute,
        [MessageTypes.AppShow] = StreamDeckProtocolOperation.AppShow,
        [MessageTypes.DevicesList] = StreamDeckProtocolOperation.DevicesList,
        [MessageTypes.ComponentsList] = StreamDeckProtocolOperation.ComponentsList,
        [MessageTypes.DiracProfileList] = StreamDeckProtocolOperation.DiracProfileList,
        [MessageTypes.DiracProfileActivate] = StreamDeckProtocolOperation.DiracProfileActivate,
    };

    /// <summary>
    /// Written into every outgoing envelope as "apiVersion".
    /// </summary>
    public int Version => 1;

    public async Task<string> HandleMessageAsync(string jsonMessage, IStreamDeckProtocolOperations operations)
    {
        WebSocketMessage? request;
        try
        {
            request = JsonSerializer.Deserialize<WebSocketMessage>(jsonMessage, WebSocketMessage.SerializerOptions);
        }
        catch (JsonException)
        {
            // No request could be read, so there is no id to echo, and the reply carries none.
            return Serialize(MessageTypes.CommandResult, null, StreamDeckProtocolResponse.Failed("The message is not valid JSON."));
        }
        // This covers a null request and a missing type as well as an unknown one; the id is still
        // echoed whenever it was parsed.
        if (request?.Type is null || !Operations.TryGetValue(request.Type, out var operation))
        {
            return Serialize(MessageTypes.CommandResult, request?.Id, StreamDeckProtocolResponse.Failed($"Unknown message type '{request?.Type}'."));
        }
        // The time is stamped before any work runs. Volume handling compares against this stamp to
        // drop commands that waited too long for their turn.
        request.ReceivedAt = timeProvider.GetUtcNow();
        StreamDeckProtocolResponse response;
        try
        {
            // Any exception from an operation is turned into a failure reply that carries the
            // exception message, so one bad request does not end the message handling.
            response = await operations.ExecuteAsync(operation, request);
        }
        catch (Exception ex)
        {
            // Only the message is kept; the exception type and stack are not sent to the client.
            response = StreamDeckProtocolResponse.Failed(ex.Message);
        }
        // List responses are echoed under their own message type, while plain successes and all
        // failures go out as a command result.
        return Serialize(TypeOf(response.Kind), request.Id, response);
    }

    /// <summary>
    /// Events use the same envelope without "success" or "error". "id" is present only when a
    /// correlation id is passed, and an event value with no mapping here is sent under the type
    /// "entitlements".
    /// </summary>
    public string CreateEventMessage(StreamDeckProtocolEvent protocolEvent, object? payload = null, string? correlationId = null) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = protocolEvent switch
            {
                StreamDeckProtocolEvent.DevicesList => MessageTypes.DevicesList,
                StreamDeckProtocolEvent.DeviceUpdated => MessageTypes.DeviceUpdated,
                StreamDeckProtocolEvent.DeviceDiscovered => MessageTypes.DeviceDiscovered,
                StreamDeckProtocolEvent.DeviceLost => MessageTypes.DeviceLost,
                StreamDeckProtocolEvent.ActiveChanged => MessageTypes.ActiveChanged,
                StreamDeckProtocolEvent.PresetsList => MessageTypes.PresetsList,
                StreamDeckProtocolEvent.PresetUpdated => MessageTypes.PresetUpdated,
                StreamDeckProtocolEvent.PresetDeleted => MessageTypes.PresetDeleted,
                StreamDeckProtocolEvent.SoundControlsChanged => MessageTypes.SoundControlsChanged,
                _ => "entitlements"
            },
            ["id"] = correlationId,
            ["apiVersion"] = Version,
            ["payload"] = payload,
        }.Where(pair => pair.Value is not null).ToDictionary(), WebSocketMessage.SerializerOptions);

    /// <summary>
    /// Only the list kinds map to their own type; every other kind falls through to the command
    /// result.
    /// </summary>
    private static string TypeOf(StreamDeckProtocolResponseKind kind) => kind switch
    {
        StreamDeckProtocolResponseKind.SoundControlsList => MessageTypes.SoundControlsList,
        StreamDeckProtocolResponseKind.DevicesList => MessageTypes.DevicesList,
        StreamDeckProtocolResponseKind.ComponentsList => MessageTypes.ComponentsList,
        StreamDeckProtocolResponseKind.InputList => MessageTypes.InputList,
        StreamDeckProtocolResponseKind.PresetsList => MessageTypes.PresetsList,
        StreamDeckProtocolResponseKind.DiracProfileList => MessageTypes.DiracProfileList,
        _ => MessageTypes.CommandResult
    };

    /// <summary>
    /// Entries with a null value are removed before serializing, so a response whose Error and
    /// Payload are both null is written with only type, id (when known), apiVersion and success.
    /// </summary>
    private string Serialize(string type, string? correlationId, StreamDeckProtocolResponse response) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = type,
            ["id"] = correlationId,
            ["apiVersion"] = Version,
            ["success"] = response.Success,
            ["error"] = response.Error,
            ["payload"] = response.Payload,
        }.Where(pair => pair.Value is not null).ToDictionary(), WebSocketMessage.SerializerOptions);
}
