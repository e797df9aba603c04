/*
 * Measures how long a command runs in the current async flow, minus the time spent in spans the
 * caller marks as excluded. BeginMeasurement makes the new Measurement current and keeps the
 * previous one as its parent, so nested measurements form a stack. Disposing a measurement puts
 * its parent back. ExcludeCurrentInterval attaches a span to whichever measurement is current;
 * disposing that span adds its duration to the measurement's excluded total, which Elapsed
 * subtracts. A measurement must already be open when ExcludeCurrentInterval is called, or the
 * excluded span is discarded.
 */
using System.Threading;

namespace ValsaNia.Features.Commands.Services;

internal sealed class CommandExecutionDurationTracker(TimeProvider timeProvider)
{
    /// <summary>
    /// Holds the innermost open measurement for this async flow; the parent links let nested
    /// BeginMeasurement calls act as pushes onto a stack.
    /// </summary>
    private readonly AsyncLocal<Measurement?> _currentMeasurement = new();

    public Measurement BeginMeasurement()
    {
        var measurement = new Measurement(this, _currentMeasurement.Value, timeProvider);
        _currentMeasurement.Value = measurement;
        return measurement;
    }

    /// <summary>
    /// With no open measurement, this returns a shared no-op disposable, so callers can always wrap
    /// a span in a using block.
    /// </summary>
    public IDisposable ExcludeCurrentInterval() =>
        _currentMeasurement.Value?.BeginExcludedInterval() ?? EmptyDisposable.Instance;

    private void Restore(Measurement measurement, Measurement? parent)
    {
        // Pops only when this measurement is still current; if an inner measurement is still open,
        // the current value is left unchanged.
        if (ReferenceEquals(_currentMeasurement.Value, measurement))
        {
            _currentMeasurement.Value = parent;
        }
    }

    internal sealed class Measurement : IDisposable
    {
        private readonly CommandExecutionDurationTracker _owner;
        private readonly Measurement? _parent;
        private readonly TimeProvider _timeProvider;
        private readonly long _startedAt;
        private TimeSpan _excludedDuration;
        private bool _disposed;

        public Measurement(
            CommandExecutionDurationTracker owner,
            Measurement? parent,
            TimeProvider timeProvider)
        {
            _owner = owner;
            _parent = parent;
            _timeProvider = timeProvider;
            _startedAt = _timeProvider.GetTimestamp();
        }

        public TimeSpan Elapsed
        {
            get
            {
                // An open excluded interval is not subtracted until it is disposed. Example: 500
                // ms since start with 200 ms excluded gives 300 ms; any negative result is clamped
                // to zero.
                var elapsed = _timeProvider.GetElapsedTime(_startedAt) - _excludedDuration;
                return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
            }
        }

        public IDisposable BeginExcludedInterval() => new ExcludedInterval(this, _timeProvider);

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so the parent is restored only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner.Restore(this, _parent);
        }

        private sealed class ExcludedInterval : IDisposable
        {
            private readonly Measurement _measurement;
            private readonly TimeProvider _timeProvider;
            private readonly long _startedAt;
            private bool _disposed;

            public ExcludedInterval(Measurement measurement, TimeProvider timeProvider)
            {
                _measurement = measurement;
                _timeProvider = timeProvider;
                _startedAt = _timeProvider.GetTimestamp();
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // The span's whole duration is added to the measurement it was started on, even if
                // another measurement has become current since then.
                _measurement._excludedDuration += _timeProvider.GetElapsedTime(_startedAt);
            }
        }
    }

    private sealed class EmptyDisposable : IDisposable
    {
        public static readonly EmptyDisposable Instance = new();

        public void Dispose()
        {
        }
    }
}
