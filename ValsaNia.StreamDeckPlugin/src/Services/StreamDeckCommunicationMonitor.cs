/*
 * Records each inbound and outbound message as a numbered, timestamped entry and keeps only the
 * newest 2,000 in a lock-guarded queue. Record numbers the entry atomically and reads the JSON
 * "type" before taking the lock. It then enqueues and trims under the lock and raises
 * MessageObserved once the lock is released. Snapshots copy the queue under the same lock, and
 * Clear empties it before raising HistoryCleared.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace ValsaNia.StreamDeckPlugin.Services;

internal sealed class StreamDeckCommunicationMonitor : IStreamDeckCommunicationMonitor
{
    internal const int MaximumHistoryCount = 2_000;

    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    private readonly Queue<StreamDeckCommunicationEntry> _history = new();
    private long _nextSequence;

    public StreamDeckCommunicationMonitor(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public event Action<StreamDeckCommunicationEntry>? MessageObserved;
    public event EventHandler? HistoryCleared;

    public IReadOnlyList<StreamDeckCommunicationEntry> GetSnapshot()
    {
        lock (_sync)
        {
            // Returns a copy, so callers can enumerate it while other threads keep recording.
            return [.. _history];
        }
    }

    public void RecordInbound(string clientId, string message) =>
        Record(StreamDeckMessageDirection.Inbound, clientId, message);

    public void RecordOutbound(string clientId, string message) =>
        Record(StreamDeckMessageDirection.Outbound, clientId, message);

    public void Clear()
    {
        lock (_sync)
        {
            _history.Clear();
        }

        HistoryCleared?.Invoke(this, EventArgs.Empty);
    }

    private void Record(
        StreamDeckMessageDirection direction,
        string clientId,
        string message)
    {
        // Numbering starts at 1 because the counter is incremented before its value is used.
        var entry = new StreamDeckCommunicationEntry(
            Interlocked.Increment(ref _nextSequence),
            _timeProvider.GetUtcNow(),
            direction,
            clientId,
            ReadMessageType(message),
            message);

        lock (_sync)
        {
            _history.Enqueue(entry);
            // Oldest entries go first, so after the 2,001st record, entry 1 is gone.
            while (_history.Count > MaximumHistoryCount)
            {
                _history.Dequeue();
            }
        }

        // Handlers run on the recording thread with the lock released.
        MessageObserved?.Invoke(entry);
    }

    private static string ReadMessageType(string message)
    {
        try
        {
            using var document = JsonDocument.Parse(message);
            // A missing or non-string "type", such as {"type": 5}, yields "(unknown)".
            return document.RootElement.TryGetProperty("type", out var property)
                && property.ValueKind == JsonValueKind.String
                    ? property.GetString() ?? "(unknown)"
                    : "(unknown)";
        }
        catch (JsonException)
        {
            // Malformed text is still recorded, and only its type label marks the failure.
            return "(invalid JSON)";
        }
    }
}
