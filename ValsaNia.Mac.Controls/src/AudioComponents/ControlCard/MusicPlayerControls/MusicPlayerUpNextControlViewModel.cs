/*
 * Shows the upcoming tracks of the attached audio component's queue, collapsed to the first few
 * with an expand toggle. Attach resolves the queue capability before the base attach and
 * visibility update, then fetches the queue state if the component is connected. New state arrives
 * in two ways: directly inside a queue-changed notification, or by a fresh fetch after playback
 * ends or the status turns Connected. Both paths run UpdateFromQueueState on the dispatcher, which
 * rebuilds UpcomingTracks and then DisplayedTracks. The text and visibility properties are
 * computed, so each rebuild raises their change notifications by hand.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;
using Avalonia.Threading;
using APIDispatcher = ValsaNia.Contracts.Features.ApplicationFeatures.IDispatcherService;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public class MusicPlayerUpNextControlViewModel
    : ControlCardControlViewModelBase,
      IControlCardControlViewModel,
      INotificationListner<QueueChangedNotification>,
      INotificationListner<ValsaNiaStreamPlaybackEndedNotification>
{
    /// <summary>
    /// Number of rows shown while collapsed; with 5 upcoming tracks, 3 are displayed and
    /// RemainingTrackCount is 5 - 3 = 2, giving "Show 2 more tracks".
    /// </summary>
    private const int DefaultVisibleTrackCount = 3;

    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly APIDispatcher _dispatcherService;
    /// <summary>
    /// Null while nothing is attached or when the component has no queue capability; every queue
    /// path checks it first.
    /// </summary>
    private IQueueCapability? _queueCapability;
    /// <summary>
    /// Fixed at construction and acts as an upper bound: queue state can hide the edit action, but
    /// never show it when this is false.
    /// </summary>
    private readonly bool _queueEditorAvailable;
    private bool _isExpanded;
    private int _totalTrackCount;

    private bool _editQueueVisibility = true;

    public MusicPlayerUpNextControlViewModel(
        INotificationService notificationService,
        APIDispatcher dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider,
        ICommandService commandService,
        IGlobalExceptionHandler globalExceptionHandler,
        bool queueEditorAvailable = true)
        : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
    {
        _capabilitiesProvider = capabilitiesProvider;
        _dispatcherService = dispatcherService;
        _queueEditorAvailable = queueEditorAvailable;
        EditQueueVisibility = queueEditorAvailable;

        OpenQueueCommand = new ServiceCommand(commandService, globalExceptionHandler, "F1A2B3C4-D5E6-47F8-A9B0-C1D2E3F4A5B6");

        // Goes through the IsExpanded setter, so each toggle also rebuilds DisplayedTracks.
        ToggleExpandCommand = new RelayCommand(_ => IsExpanded = !IsExpanded);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // SetField reports a change only when the value differs, so assigning the same value
            // does not rebuild the list.
            if (SetField(ref _isExpanded, value))
                RefreshDisplayedTracks();
        }
    }

    /// <summary>
    /// Clamped at zero, so with 2 upcoming tracks this is 0 rather than -1, which hides the
    /// show-more action.
    /// </summary>
    public int RemainingTrackCount => Math.Max(0, UpcomingTracks.Count - DefaultVisibleTrackCount);

    /// <summary>
    /// While expanded the text is always "Show less", whatever the count.
    /// </summary>
    public string ShowMoreText => IsExpanded
        ? "Show less"
        : RemainingTrackCount == 1 ? "Show 1 more track" : $"Show {RemainingTrackCount} more tracks";

    public bool ShowMoreVisibility => RemainingTrackCount > 0;

    public int TotalTrackCount
    {
        get => _totalTrackCount;
        set => SetField(ref _totalTrackCount, value);
    }

    /// <summary>
    /// Taken from the queue state's TotalCount rather than counted from UpcomingTracks.
    /// </summary>
    public string TrackCountText => TotalTrackCount == 1 ? "1 track" : $"{TotalTrackCount} tracks";

    public bool TrackListVisibility => UpcomingTracks.Count > 0;

    public bool EmptyQueueMessageVisibility => UpcomingTracks.Count == 0;

    public bool EditQueueVisibility
    {
        get => _editQueueVisibility;
        private set => SetField(ref _editQueueVisibility, value);
    }

    public ObservableCollection<UpNextTrackItemViewModel> UpcomingTracks { get; } = new();

    public ObservableCollection<UpNextTrackItemViewModel> DisplayedTracks { get; } = new();

    public ICommand OpenQueueCommand { get; }

    public ICommand ToggleExpandCommand { get; }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        // Resolved before base.Attach and UpdateVisibility so that visibility already reflects
        // whether the component has a queue.
        _queueCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IQueueCapability>();

        await base.Attach(audioComponent);
        UpdateVisibility();

        if (audioComponent.Status == AudioComponentStatus.Connected && _queueCapability != null)
        {
            await RefreshQueueState();
        }
    }

    public override async Task Detach()
    {
        await base.Detach();
        // Cleared after the base detach, so later notifications and refreshes bail out early.
        _queueCapability = null;

        UpcomingTracks.Clear();
        DisplayedTracks.Clear();
        // If the list was expanded, the setter also refreshes DisplayedTracks and the show-more
        // properties against the now-empty list.
        IsExpanded = false;
        EditQueueVisibility = _queueEditorAvailable;
    }

    public Task HandleNotification(QueueChangedNotification notification)
    {
        // Notifications for any component other than the attached one are ignored.
        if (notification.AudioComponentId != AttachedAudioComponent?.Id)
            return Task.CompletedTask;

        // Marshalled to the dispatcher because it mutates collections and properties bound to the
        // view.
        _dispatcherService.Invoke(() => UpdateFromQueueState(notification.QueueState));
        return Task.CompletedTask;
    }

    public async Task HandleNotification(ValsaNiaStreamPlaybackEndedNotification notification)
    {
        // This notification carries no queue state, so the queue is fetched again.
        if (notification.AudioComponentId != AttachedAudioComponent?.Id || _queueCapability == null)
            return;

        await RefreshQueueState();
    }

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);
        UpdateVisibility();

        if (notification.NewStatus == AudioComponentStatus.Connected && _queueCapability != null)
        {
            await RefreshQueueState();
        }
    }

    /// <summary>
    /// Hidden whenever there is no queue capability; otherwise the base rules apply.
    /// </summary>
    protected override void UpdateVisibility()
    {
        if (_queueCapability == null)
        {
            Visibility = false;
            return;
        }

        base.UpdateVisibility();
    }

    private async Task RefreshQueueState()
    {
        if (_queueCapability == null)
            return;

        try
        {
            // A null state, or an exception, leaves the current list unchanged.
            var state = await _queueCapability.GetQueueStateAsync();
            if (state != null)
            {
                _dispatcherService.Invoke(() => UpdateFromQueueState(state));
            }
        }
        catch
        {
            // swallow — don't crash the control
        }
    }

    private void UpdateFromQueueState(QueueState state)
    {
        // Editing is shown only when all three hold: the constructor flag, a queue that is not
        // read-only, and a capability that supports editing.
        EditQueueVisibility = _queueEditorAvailable && !state.IsReadOnly && (_queueCapability?.SupportsQueueEditing ?? false);
        TotalTrackCount = state.TotalCount;
        // TrackCountText is computed, so its change has to be raised explicitly.
        OnPropertyChanged(nameof(TrackCountText));

        UpcomingTracks.Clear();
        foreach (var track in state.Tracks)
        {
            // Durations of an hour or more use h:mm:ss and shorter ones m:ss, so 3 min 5 s gives
            // "3:05" and 1 h 2 min 3 s gives "1:02:03"; a null duration becomes empty. The row at
            // position 1 is flagged as next up.
            UpcomingTracks.Add(new UpNextTrackItemViewModel
            {
                Position = track.Position,
                Title = track.Title,
                Artist = track.Artist,
                Duration = track.Duration?.ToString(track.Duration.Value.Hours > 0 ? "h\\:mm\\:ss" : "m\\:ss") ?? string.Empty,
                SourceName = track.SourceName ?? string.Empty,
                IsNextUp = track.Position == 1
            });
        }

        // DisplayedTracks depends on UpcomingTracks, so it is rebuilt only after the full list has
        // been filled.
        RefreshDisplayedTracks();
        OnPropertyChanged(nameof(TrackListVisibility));
        OnPropertyChanged(nameof(EmptyQueueMessageVisibility));
    }

    private void RefreshDisplayedTracks()
    {
        // Rebuilt by clearing and re-adding the same item instances taken from UpcomingTracks.
        DisplayedTracks.Clear();

        var tracksToShow = IsExpanded
            ? UpcomingTracks
            : UpcomingTracks.Take(DefaultVisibleTrackCount);

        foreach (var track in tracksToShow)
            DisplayedTracks.Add(track);

        // These depend on both the track count and IsExpanded, so they are raised on every
        // rebuild.
        OnPropertyChanged(nameof(RemainingTrackCount));
        OnPropertyChanged(nameof(ShowMoreText));
        OnPropertyChanged(nameof(ShowMoreVisibility));
    }

    /// <summary>
    /// Declared async void, so callers cannot await it; any exception from the toggle is caught
    /// here.
    /// </summary>
    private async void OnToggleShuffle()
    {
        if (_queueCapability == null)
            return;

        try
        {
            await _queueCapability.ToggleShuffleAsync();
        }
        catch
        {
            // Silently fail
        }
    }

    /// <summary>
    /// Like OnToggleShuffle, it cannot be awaited, and failures to cycle the repeat mode are caught
    /// and dropped.
    /// </summary>
    private async void OnCycleRepeat()
    {
        if (_queueCapability == null)
            return;

        try
        {
            await _queueCapability.CycleRepeatModeAsync();
        }
        catch
        {
            // Silently fail
        }
    }
}

/// <summary>
/// One display row per queue track, built once in UpdateFromQueueState and never modified after
/// that.
/// </summary>
public class UpNextTrackItemViewModel
{
    public int Position { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Duration { get; init; } = string.Empty;
    public string SourceName { get; init; } = string.Empty;
    public bool IsNextUp { get; init; }

    /// <summary>
    /// False when the track had no source, since a missing name is stored as an empty string.
    /// </summary>
    public bool HasSourceName => !string.IsNullOrEmpty(SourceName);
}
