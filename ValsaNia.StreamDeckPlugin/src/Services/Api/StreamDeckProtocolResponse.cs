namespace ValsaNia.StreamDeckPlugin.Services.Api;

/// <summary>
/// Outcome of an operation; each API version turns it into its own message (Kind picks the type).
/// </summary>
internal sealed record StreamDeckProtocolResponse(
    StreamDeckProtocolResponseKind Kind,
    bool Success,
    object? Payload = null,
    string? Error = null)
{
    public static StreamDeckProtocolResponse Data(StreamDeckProtocolResponseKind kind, object payload) => new(kind, true, payload);

    public static StreamDeckProtocolResponse Done() => new(StreamDeckProtocolResponseKind.CommandResult, true);

    public static StreamDeckProtocolResponse Failed(string error) => new(StreamDeckProtocolResponseKind.CommandResult, false, null, error);
}
