namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// One message exchanged with a Stream Deck client, numbered in the order it was recorded.
/// </summary>
internal sealed record StreamDeckCommunicationEntry(
    long Sequence,
    DateTimeOffset Timestamp,
    StreamDeckMessageDirection Direction,
    string ClientId,
    string MessageType,
    string Message);
