namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Retains a bounded snapshot of Stream Deck plugin communication so it can be displayed in the tray UI.
/// </summary>
internal interface IStreamDeckCommunicationMonitor
{
    /// <summary>
    /// Raised when a new inbound or outbound communication entry is observed.
    /// </summary>
    event Action<StreamDeckCommunicationEntry> MessageObserved;

    /// <summary>
    /// Raised when the in-memory communication history is cleared.
    /// </summary>
    event EventHandler HistoryCleared;

    /// <summary>
    /// Returns the current in-memory communication snapshot, ordered oldest to newest.
    /// </summary>
    /// <returns>A read-only list of communication entries.</returns>
    IReadOnlyList<StreamDeckCommunicationEntry> GetSnapshot();

    /// <summary>
    /// Records a raw inbound message received from a Stream Deck client.
    /// </summary>
    /// <param name="clientId">The connected client identifier.</param>
    /// <param name="message">The raw JSON message.</param>
    void RecordInbound(string clientId, string message);

    /// <summary>
    /// Records a raw outbound message sent to one client or the suite core.
    /// </summary>
    /// <param name="clientId">The target client identifier, or <c>suite-core</c> for requests to the suite core.</param>
    /// <param name="message">The raw JSON message.</param>
    void RecordOutbound(string clientId, string message);

    /// <summary>
    /// Clears the retained communication history.
    /// </summary>
    void Clear();
}
