namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Direction of a communication entry relative to the suite core.
/// </summary>
internal enum StreamDeckMessageDirection
{
    /// <summary>
    /// A message received from a Stream Deck client.
    /// </summary>
    Inbound,

    /// <summary>
    /// A message sent to a Stream Deck client or to the suite core.
    /// </summary>
    Outbound
}
