/*
 * Keeps a newest-first, capped in-memory list of failure records and an unseen counter, both
 * guarded by one lock; the two methods update them under the lock, then raise Changed outside it.
 */
using ValsaNia.Contracts.Features.ErrorHandling;

namespace ValsaNia.Features.ErrorHandling.Services;

/// <summary>
/// Default tracker: a plain in-memory, most-recent-first list. Session-scoped - cleared on
/// restart.
/// </summary>
internal class OperationFailureTracker : IOperationFailureTracker
{
    /// <summary>
    /// At most 50 records are kept; the 51st report drops the oldest.
    /// </summary>
    private const int MaxRecords = 50;

    private readonly object _lock = new();
    private readonly List<OperationFailureRecord> _failures = new();
    private int _unseenCount;

    public IReadOnlyList<OperationFailureRecord> RecentFailures
    {
        // Returns a copy, so callers can enumerate while reports arrive.
        get { lock (_lock) return _failures.ToArray(); }
    }

    public int UnseenCount
    {
        get { lock (_lock) return _unseenCount; }
    }

    public event EventHandler? Changed;

    public void ReportFailure(string description)
    {
        lock (_lock)
        {
            _failures.Insert(0, new OperationFailureRecord(DateTimeOffset.Now, description));
            if (_failures.Count > MaxRecords)
                _failures.RemoveAt(_failures.Count - 1);
            // Not capped, so it can exceed the stored record count.
            _unseenCount++;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkAllSeen()
    {
        lock (_lock)
        {
            // Skips Changed when nothing changes.
            if (_unseenCount == 0)
                return;

            _unseenCount = 0;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
