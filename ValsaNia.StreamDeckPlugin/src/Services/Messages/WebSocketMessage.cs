using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaNia.StreamDeckPlugin.Services.Messages;

/// <summary>
/// A request from a Stream Deck client: {"type", "id" (echoed as the correlation id),
/// "apiVersion", "payload"}.
/// </summary>
internal sealed class WebSocketMessage
{
    /// <summary>camelCase names, read case-insensitively (SoundControlPayload carries no names).</summary>
    public static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("apiVersion")] public int? ApiVersion { get; set; }
    [JsonPropertyName("payload")] public JsonElement Payload { get; set; }

    /// <summary>When the server parsed the request, so queued volume commands can expire.</summary>
    [JsonIgnore] public DateTimeOffset ReceivedAt { get; set; }

    public string? GetString(string name) =>
        TryGet(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public double? GetDouble(string name) =>
        TryGet(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    public bool? GetBoolean(string name) =>
        TryGet(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

    public T? GetPayload<T>() =>
        Payload.ValueKind == JsonValueKind.Object ? Payload.Deserialize<T>(SerializerOptions) : default;

    private bool TryGet(string name, out JsonElement value)
    {
        value = default;
        return Payload.ValueKind == JsonValueKind.Object && Payload.TryGetProperty(name, out value);
    }
}
