/*
 * Keeps the newest 50 failure descriptions, newest first, and counts how many arrived since the
 * last MarkAllSeen. Changed is raised after every change.
 */
using ValsaNia.Contracts.Features.ErrorHandling;

namespace ValsaNia.Features.ErrorHandling.Services;

internal class OperationFailureTracker : IOperationFailureTracker
{
    private const int MaxRecords = 50;

    private readonly object _lock = new();
    private readonly List<OperationFailureRecord> _failures = new();
    private int _unseenCount;

    public IReadOnlyList<OperationFailureRecord> RecentFailures { get { lock (_lock) return _failures.ToArray(); } }
    public int UnseenCount { get { lock (_lock) return _unseenCount; } }
    public event EventHandler? Changed;

    public void ReportFailure(string description)
    {
        lock (_lock)
        {
            _failures.Insert(0, new OperationFailureRecord(DateTimeOffset.Now, description));
            // One insert drops at most one record, so the oldest record at the end goes first. The
            // unseen count is not capped and can exceed the number of stored records.
            if (_failures.Count > MaxRecords) _failures.RemoveAt(_failures.Count - 1);
            _unseenCount++;
        }

        // The event is raised after the lock is released, so handlers do not run while holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkAllSeen()
    {
        lock (_lock)
        {
            // Nothing is raised when the count is already zero.
            if (_unseenCount == 0) return;
            _unseenCount = 0;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
