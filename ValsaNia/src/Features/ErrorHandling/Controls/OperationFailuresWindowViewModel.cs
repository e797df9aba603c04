/*
 * Copies the tracker's recent failures into an observable collection for the window's list and
 * derives HasFailures from its count. The constructor subscribes, loads the current list and then
 * calls MarkAllSeen. Later change events rerun Refresh through the dispatcher service. Dispose is
 * called from the window's OnClosed and removes the subscription.
 */
using System;
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Controls;
using ValsaNia.Utilities;

namespace ValsaNia.Features.ErrorHandling.Controls;

/// <summary>
/// Owns the data and logic for <see cref="OperationFailuresWindow"/>. Subscribes
/// to <see cref="IOperationFailureTracker.Changed"/> and marks the tracker's
/// unseen state as consumed when the window opens.
/// </summary>
internal class OperationFailuresWindowViewModel : BaseViewModel, IDisposable
{
    private readonly IOperationFailureTracker _tracker;
    private readonly IDispatcherService _dispatcherService;
    private bool _hasFailures;

    public ObservableCollection<OperationFailureRecord> Failures { get; } = [];

    public bool HasFailures
    {
        get => _hasFailures;
        private set => SetField(ref _hasFailures, value);
    }

    public OperationFailuresWindowViewModel(IOperationFailureTracker tracker, IDispatcherService dispatcherService)
    {
        _tracker = tracker;
        _dispatcherService = dispatcherService;

        _tracker.Changed += OnTrackerChanged;
        Refresh();

        // Creating this view model, which happens when the window opens, is what consumes the
        // tracker's unseen state that the header button counts.
        _tracker.MarkAllSeen();
    }

    private void OnTrackerChanged(object? sender, EventArgs e)
    {
        _dispatcherService.Invoke(Refresh);
    }

    private void Refresh()
    {
        // The list is rebuilt in full on every change, so it always matches the tracker's current
        // RecentFailures in their order.
        Failures.Clear();
        foreach (var record in _tracker.RecentFailures)
            Failures.Add(record);
        HasFailures = Failures.Count > 0;
    }

    public void Dispose()
    {
        _tracker.Changed -= OnTrackerChanged;
    }
}
