namespace ValsaNia.Features.Presets.Services;

internal sealed class PresetExecutionActivity(TimeProvider timeProvider)
{
    // Keep trigger suppression active briefly after the final action so
    // preset-caused playback or standby events cannot immediately route back in.
    private readonly object _gate = new();
    private int _activeCount;
    private DateTimeOffset _quietUntil;

    public bool SuppressDeviceTriggers
    {
        get
        {
            lock (_gate)
            {
                // Suppresses while any preset is running or within the quiet window after one
                // ends.
                return _activeCount > 0 || timeProvider.GetUtcNow() < _quietUntil;
            }
        }
    }

    public IDisposable Begin()
    {
        lock (_gate)
        {
            _activeCount += 1;
        }

        return new Execution(this);
    }

    private void End()
    {
        lock (_gate)
        {
            _activeCount -= 1;
            // Each finished preset pushes the quiet window to five seconds from now, so with
            // overlapping presets the last one to end sets it.
            _quietUntil = timeProvider.GetUtcNow().AddSeconds(5);
        }
    }

    private sealed class Execution(PresetExecutionActivity owner) : IDisposable
    {
        public void Dispose() => owner.End();
    }
}
