/*
 * Throttles failure reports per operation key: a repeat equal to the last reported failure within
 * five minutes is suppressed and counted, and the next allowed report returns that count. One lock
 * guards the shared dictionary.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Diagnostics;

public sealed class RepeatedFailureTracker<TFailure>
{
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(5);
    private readonly TimeProvider _timeProvider;
    private readonly object _lock;
    private readonly Dictionary<string, FailureState> _operations;

    public RepeatedFailureTracker(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _lock = new object();
        _operations = [];
    }

    public bool TryReport(
        string operation,
        TFailure failure,
        out int suppressedCount)
    {
        lock (_lock)
        {
            var now = _timeProvider.GetTimestamp();
            suppressedCount = 0;

            if (_operations.TryGetValue(operation, out var state) &&
                EqualityComparer<TFailure>.Default.Equals(state.Failure, failure))
            {
                // The timestamp stays at the last report, so suppressed repeats don't extend the
                // window.
                if (_timeProvider.GetElapsedTime(state.ReportedAt, now) <
                    ReportInterval)
                {
                    state.SuppressedCount++;
                    return false;
                }

                suppressedCount = state.SuppressedCount;
            }

            // Restarts the window and zeroes the count; a different failure returns
            // suppressedCount 0 and drops any earlier count.
            _operations[operation] = new FailureState(failure, now);
            return true;
        }
    }

    public void Reset(string operation)
    {
        lock (_lock)
        {
            _operations.Remove(operation);
        }
    }

    /// <summary>
    /// The count lives on the stored instance, so it is incremented in place with no dictionary
    /// write.
    /// </summary>
    private sealed class FailureState(TFailure failure, long reportedAt)
    {
        public TFailure Failure { get; } = failure;
        public long ReportedAt { get; } = reportedAt;
        public int SuppressedCount { get; set; }
    }
}
