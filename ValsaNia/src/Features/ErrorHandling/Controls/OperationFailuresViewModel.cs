/*
 * Mirrors the tracker's unseen count onto bindable properties and opens the shared failures
 * window. Tracker change events are passed through the dispatcher service before Refresh copies
 * the count. Both a count change and a window open or close recompute IsVisible. While the window
 * is open, the button stays visible even when the count is zero.
 */
using System;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Controls;
using ValsaNia.Utilities;
using System.Windows.Input;

namespace ValsaNia.Features.ErrorHandling.Controls;

/// <summary>
/// View model for the header issue button that surfaces recent background
/// operation failures. The button is visible while there are unseen failures
/// or while <see cref="OperationFailuresWindow"/> is open.
/// </summary>
internal class OperationFailuresViewModel : BaseViewModel, IDisposable
{
    private readonly IOperationFailureTracker _tracker;
    private readonly IDispatcherService _dispatcherService;
    private int _unseenCount;
    private bool _isWindowOpen;
    private bool _isVisible;

    public int UnseenCount
    {
        get => _unseenCount;
        private set
        {
            // HasUnseenFailures and visibility are refreshed only when SetField reports that the
            // count actually changed.
            if (SetField(ref _unseenCount, value))
            {
                OnPropertyChanged(nameof(HasUnseenFailures));
                UpdateVisibility();
            }
        }
    }

    public bool HasUnseenFailures => _unseenCount > 0;

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetField(ref _isVisible, value);
    }

    public ICommand OpenIssuesCommand { get; }

    public OperationFailuresViewModel(IOperationFailureTracker tracker, IDispatcherService dispatcherService)
    {
        _tracker = tracker;
        _dispatcherService = dispatcherService;

        OpenIssuesCommand = new RelayCommand(_ => OpenWindow());

        _tracker.Changed += OnTrackerChanged;
        Refresh();
    }

    private void OpenWindow()
    {
        var window = OperationFailuresWindow.ShowOrActivate();

        // ShowOrActivate returns the existing window on repeat clicks, so this guard attaches
        // Closed only once per window.
        if (!_isWindowOpen)
        {
            _isWindowOpen = true;
            UpdateVisibility();
            window.Closed += OnWindowClosed;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // The handler is detached so the closed window no longer holds a reference back to this
        // view model.
        if (sender is OperationFailuresWindow window)
            window.Closed -= OnWindowClosed;

        _isWindowOpen = false;
        UpdateVisibility();
    }

    private void OnTrackerChanged(object? sender, EventArgs e)
    {
        _dispatcherService.Invoke(Refresh);
    }

    private void Refresh()
    {
        UnseenCount = _tracker.UnseenCount;
    }

    private void UpdateVisibility()
    {
        // With count 0 and the window open, the button is visible. With count 0 and the window
        // closed, it hides. With count 2, it is visible regardless of the window.
        IsVisible = HasUnseenFailures || _isWindowOpen;
    }

    public void Dispose()
    {
        // Only the tracker subscription is removed here, which stops Refresh from running on this
        // instance.
        _tracker.Changed -= OnTrackerChanged;
    }
}
