using System.Diagnostics;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// Per-detector row in the progress list.
///
/// Detectors do not report intermediate progress, so the bar is a time-based
/// estimate: it moves at a rate that fills to ~95% by the detector's
/// <see cref="DetectorProgressInfo.EstimatedDuration"/>, and
/// <see cref="Complete"/> snaps it to 100% once the detector finishes.
/// </summary>
public sealed class DetectorProgressViewModel : OverviewViewModel
{
    private const double InProgressCap = 0.95;

    internal DetectorProgressViewModel(DetectorProgressInfo info)
    {
        Id = info.Id;
        DisplayName = info.DisplayName;
        // A zero or negative estimate falls back to 5 seconds, which also avoids dividing by zero
        // in Tick.
        _estimatedDuration = info.EstimatedDuration > TimeSpan.Zero
            ? info.EstimatedDuration
            : TimeSpan.FromSeconds(5);
        // The first tick sets the remaining text right away, so a new card never shows an empty
        // label.
        Tick();
    }

    internal string Id { get; }
    public string DisplayName { get; }

    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly TimeSpan  _estimatedDuration;

    private double _progress;
    /// <summary>0..1, capped at <see cref="InProgressCap"/> until marked complete.</summary>
    public double Progress
    {
        get => _progress;
        private set => SetField(ref _progress, value);
    }

    private bool _isComplete;
    public bool IsComplete
    {
        get => _isComplete;
        private set => SetField(ref _isComplete, value);
    }

    private string _remainingText = string.Empty;
    public string RemainingText
    {
        get => _remainingText;
        private set => SetField(ref _remainingText, value);
    }

    internal void Tick()
    {
        if (IsComplete)
            return;

        // The fraction is elapsed time over the estimated duration. For example, 3 s into a 5 s
        // estimate gives 0.6, and an overrun is held at 0.95 until Complete runs.
        var fraction = _stopwatch.Elapsed.TotalMilliseconds / _estimatedDuration.TotalMilliseconds;
        Progress = Math.Clamp(fraction, 0, InProgressCap);

        var remaining = _estimatedDuration - _stopwatch.Elapsed;
        // Rounds up, so 2.1 s left shows "about 3s left"; at one second or less, or after an
        // overrun, it shows "almost done…".
        RemainingText = remaining > TimeSpan.FromSeconds(1)
            ? $"about {Math.Ceiling(remaining.TotalSeconds):0}s left"
            : "almost done…";
    }

    internal void Complete()
    {
        _stopwatch.Stop();
        Progress = 1;
        IsComplete = true;
        RemainingText = "Done";
    }
}
