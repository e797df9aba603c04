using System;
using System.Threading.Tasks;
using System.Timers;

namespace ValsaNia.MicrosoftSurfaceDialPlugin.Services;

/// <summary>
/// Handles smooth volume control for Surface Dial with accumulation, debouncing, and velocity-based scaling.
/// </summary>
internal class SmoothDialVolumeController : IDisposable
{
    // Configuration settings
    public double UnitsPerVolumePercent { get; set; } = 4.0;
    public double AccumulationThreshold { get; set; } = 2.0;
    public int RateLimitMs { get; set; } = 60;
    public int FlushTimeoutMs { get; set; } = 150;
    public bool EnableVelocityScaling { get; set; } = true;
    public double MaxVelocityMultiplier { get; set; } = 2.5;
    public double MinVolume { get; set; } = 0;
    public double MaxVolume { get; set; } = 100.0;

    // State management
    private readonly object _lock = new();
    private double _accumulatedRotation = 0;
    private DateTime _lastCommandTime = DateTime.MinValue;
    private DateTime _lastRotationTime = DateTime.MinValue;
    private double _lastRotationDelta = 0;
    private readonly System.Timers.Timer _flushTimer;
    private bool _isDisposed = false;

    /// <summary>
    /// Raised when a live volume preview value can be shown.
    /// This is safe to use for UI updates and does not trigger device writes.
    /// </summary>
    public event Action<double>? VolumePreview;

    /// <summary>
    /// Requests the current volume from the client.
    /// </summary>
    public Func<Task<double?>>? GetCurrentVolume { get; set; }

    /// <summary>
    /// Raised when the calculated volume should be applied.
    /// The function should be configured by the client to send the volume command.
    /// </summary>
    public Func<double, double, Task>? VolumeChanged { get; set; }

    public SmoothDialVolumeController()
    {
        _flushTimer = new System.Timers.Timer();
        _flushTimer.AutoReset = false;
        // Fires on a thread-pool thread, so FlushAsync can run at the same time as OnRotation;
        // shared state stays under _lock.
        _flushTimer.Elapsed += async (s, e) =>
        {
            try
            {
                await FlushAsync();
            }
            catch (Exception)
            {
            }
        };
    }

    /// <summary>
    /// Processes a rotation event from the dial.
    /// </summary>
    /// <param name="rotationDelta">The raw rotation delta in clicks</param>
    public async void OnRotation(int rotationDelta)
    {
        if (_isDisposed || rotationDelta == 0)
            return;

        double velocityMultiplier = 1.0;
        double newAccumulated;
        bool shouldApplyNow;
        double? currentVolume;

        lock (_lock)
        {
            var now = DateTime.UtcNow;

            // Calculate velocity for adaptive scaling
            if (EnableVelocityScaling)
            {
                var timeSinceLastRotation = now - _lastRotationTime;
                var timeSinceLastMs = timeSinceLastRotation.TotalMilliseconds;

                // Speed is measured only when events are less than 300 ms apart; a first or slow
                // event keeps a multiplier of 1.
                if (timeSinceLastMs > 0 && timeSinceLastMs < 300)
                {
                    // Calculate clicks per second based on time since last rotation
                    double clicksPerSecond = Math.Abs(rotationDelta) / (timeSinceLastMs / 1000.0);
                    velocityMultiplier = MapSpeedToMultiplier(clicksPerSecond);
                }
            }

            _lastRotationTime = now;
            _lastRotationDelta = rotationDelta;

            _accumulatedRotation += rotationDelta * velocityMultiplier;
            newAccumulated = _accumulatedRotation;

            // Determine if we should apply immediately
            var timeSinceLastCommand = now - _lastCommandTime;
            double timeSinceLastCommandMs = timeSinceLastCommand.TotalMilliseconds;

            // Apply immediately if we have enough accumulation and rate limit has passed
            shouldApplyNow = Math.Abs(newAccumulated) >= AccumulationThreshold &&
                             timeSinceLastCommandMs >= RateLimitMs;

            // Reset flush timer - we'll flush after timeout or when accumulation is cleared
            _flushTimer.Stop();
            _flushTimer.Interval = FlushTimeoutMs;
            _flushTimer.Start();
        }

        try
        {
            currentVolume = GetCurrentVolume != null ? await GetCurrentVolume() : null;
        }
        catch (Exception)
        {
            return;
        }
        if (!currentVolume.HasValue)
            return;

        // Preview uses the accumulated total, not yet applied. With 4 units per percent, 6 units
        // show +1.5%.
        var pct = newAccumulated / UnitsPerVolumePercent;
        var newVolume = Math.Clamp(currentVolume.Value + pct, MinVolume, MaxVolume);

        VolumePreview?.Invoke(newVolume);

        if (shouldApplyNow)
        {
            // Not awaited; runs concurrently, and the lock keeps a timer flush from applying the
            // same accumulation twice.
            ApplyVolumeChangeAsync();
        }
    }

    private double MapSpeedToMultiplier(double speed)
    {
        // Map 30-120 clicks/sec to 1.0-MaxVelocityMultiplier
        // Below 30: 1.0x (precision mode)
        // Above 120: MaxVelocityMultiplier (fast mode)

        if (speed <= 30)
            return 1.0;

        if (speed >= 120)
            return MaxVelocityMultiplier;

        // Linear interpolation between 30-120
        double normalized = (speed - 30) / (120 - 30);
        // Example: 75 clicks per second gives normalized 0.5 and 1.0 + 0.5 * 1.5 = 1.75.
        return 1.0 + (normalized * (MaxVelocityMultiplier - 1.0));
    }

    private async Task FlushAsync()
    {
        await ApplyVolumeChangeAsync();
    }
    
    private async Task ApplyVolumeChangeAsync()
    {
        // Apply accumulated rotation to volume. Thread-safe via _lock.

        double accumulated;

        lock (_lock)
        {
            accumulated = _accumulatedRotation;

            // Only process if we have significant accumulation
            if (Math.Abs(accumulated) < 0.5)
                return;

            // Reset accumulation
            _accumulatedRotation = 0;
            _lastCommandTime = DateTime.UtcNow;
        }

        // Get current volume asynchronously
        var currentVolume = GetCurrentVolume != null ? await GetCurrentVolume() : null;
        if (!currentVolume.HasValue)
            return;

        // Convert accumulated rotation units to volume percentages
        var pct = accumulated / UnitsPerVolumePercent;

        // Calculate new volume with clamping
        var newVolume = Math.Clamp(currentVolume.Value + pct, MinVolume, MaxVolume);

        // Round to nearest 0.5% for clean increments
        newVolume = Math.Round(newVolume * 2.0) / 2.0;

        // Only apply if the volume actually changed
        if (Math.Abs(newVolume - currentVolume.Value) < 0.25) // Account for rounding
            return;

        // Raise event
        try
        {
            if (VolumeChanged != null)
            {
                await VolumeChanged(currentVolume!.Value, newVolume);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Cleans up resources and stops timers.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;
        _isDisposed = true;

        _flushTimer.Stop();
        _flushTimer.Dispose();
    }
}
