/*
 * Tracks one running detector in the detection overlay. The wizard creates it when a detector
 * starts, calls Tick from its 100 ms timer, and calls Complete when that detector reports back.
 * Progress comes from a stopwatch started at construction, measured against the estimate.
 */
using System;
using System.Diagnostics;
using ValsaNia.Controls;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
///     Per-detector progress entry for the Auto Detect wizard's detection overlay. Progress is
///     time-based: it eases toward the detector's <see cref="DetectorProgressInfo.EstimatedDuration"/>
///     estimate, capping just short of done until the detector actually reports back (see
///     <see cref="AutoDetectViewModel"/>).
/// </summary>
public sealed class DetectorProgressViewModel : BaseViewModel
{
    /// <summary>
    /// Keeps the bar short of full until Complete, because the estimate may run out before the
    /// detector finishes.
    /// </summary>
    private const double InProgressCap = 0.95;

    private readonly TimeSpan _estimatedDuration;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private double _progress;
    private bool _isComplete;
    private string _remainingText = string.Empty;

    internal DetectorProgressViewModel(DetectorProgressInfo info)
    {
        Id = info.Id;
        DisplayName = info.DisplayName;
        // A zero or negative estimate is replaced by 5 seconds, which also avoids dividing by zero
        // in Tick.
        _estimatedDuration = info.EstimatedDuration > TimeSpan.Zero
            ? info.EstimatedDuration
            : TimeSpan.FromSeconds(5);
        // Sets the initial values at once, without waiting for the first timer tick.
        Tick();
    }

    internal string Id { get; }

    public string DisplayName { get; }

    public double Progress
    {
        get => _progress;
        private set => SetField(ref _progress, value);
    }

    public bool IsComplete
    {
        get => _isComplete;
        private set => SetField(ref _isComplete, value);
    }

    public string RemainingText
    {
        get => _remainingText;
        private set => SetField(ref _remainingText, value);
    }

    internal void Tick()
    {
        // After Complete, timer ticks must not overwrite 1.0 and "Done".
        if (IsComplete)
            return;

        // With a 10 s estimate and 4.3 s elapsed, progress is 0.43 and the text reads "about 6s
        // left". At 12 s elapsed, progress is capped at 0.95 and the negative remaining time shows
        // "almost done…".
        var elapsedFraction = _stopwatch.Elapsed.TotalMilliseconds / _estimatedDuration.TotalMilliseconds;
        Progress = Math.Clamp(elapsedFraction, 0d, InProgressCap);

        var remaining = _estimatedDuration - _stopwatch.Elapsed;
        RemainingText = remaining > TimeSpan.FromSeconds(1)
            ? $"about {Math.Ceiling(remaining.TotalSeconds):0}s left"
            : "almost done…";
    }

    internal void Complete()
    {
        _stopwatch.Stop();
        Progress = 1d;
        IsComplete = true;
        RemainingText = "Done";
    }
}
