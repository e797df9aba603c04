/*
 * Shows a music player's upcoming queue, collapsed by default to the first three tracks, with a
 * toggle that shows the rest. Queue state is read from the queue capability on attach, on
 * reconnect and when a playback-ended notification arrives for this component, or it comes with a
 * QueueChangedNotification. Both paths end in UpdateFromQueueState on the dispatcher. That method
 * rebuilds UpcomingTracks, and RefreshDisplayedTracks copies all of it or its first three entries
 * into DisplayedTracks and raises the derived show-more properties.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.Commands;
using ValsaNia.Utilities;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public class MusicPlayerUpNextControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel,
	ValsaNia.Contracts.Infrastructure.Notifications.INotificationListner<QueueChangedNotification>,
    ValsaNia.Contracts.Infrastructure.Notifications.INotificationListner<ValsaNiaStreamPlaybackEndedNotification>
{
	/// <summary>
	/// Track count shown while collapsed; RemainingTrackCount also counts from this value.
	/// </summary>
	private const int DefaultVisibleTrackCount = 3;

	private readonly ValsaNia.Contracts.Features.AudioComponents.IAudioComponentCapabilitiesResolver _capabilitiesProvider;
	private readonly ValsaNia.Contracts.Features.ApplicationFeatures.IDispatcherService _dispatcherService;

	private IQueueCapability? _queueCapability;

	private bool _isExpanded;
	private int _totalTrackCount;
	private Visibility _editQueueVisibility = Visibility.Visible;

	public MusicPlayerUpNextControlViewModel(
		ValsaNia.Contracts.Infrastructure.Notifications.INotificationService notificationService,
		ValsaNia.Contracts.Features.ApplicationFeatures.IDispatcherService dispatcherService,
		ValsaNia.Contracts.Features.AudioComponents.IAudioComponentCapabilitiesResolver capabilitiesProvider,
		ValsaNia.Contracts.Features.Commands.ICommandService commandService,
		ValsaNia.Contracts.Features.ErrorHandling.IGlobalExceptionHandler globalExceptionHandler)
		: base(notificationService, dispatcherService, AudioComponentStatus.Connected)
	{
		_capabilitiesProvider = capabilitiesProvider;
		_dispatcherService = dispatcherService;

		// The view model registers itself when constructed, so both HandleNotification overloads
		// receive notifications from then on.
		notificationService.RegisterListener(this);

		OpenQueueCommand = new ServiceCommand(commandService, globalExceptionHandler, "F1A2B3C4-D5E6-47F8-A9B0-C1D2E3F4A5B6");
		ToggleExpandCommand = new RelayCommand(_ => IsExpanded = !IsExpanded);
	}

	public bool IsExpanded
	{
		get => _isExpanded;
		set
		{
			// The displayed list is rebuilt only when SetField reports a real change.
			if (SetField(ref _isExpanded, value))
			{
				RefreshDisplayedTracks();
			}
		}
	}

	public ObservableCollection<UpNextTrackItemViewModel> UpcomingTracks { get; } = [];

	/// <summary>The tracks actually rendered, derived from UpcomingTracks and the expanded state.</summary>
	public ObservableCollection<UpNextTrackItemViewModel> DisplayedTracks { get; } = [];

	/// <summary>
	/// Example: five upcoming tracks give 2; two tracks give 0 because of the Max.
	/// </summary>
	public int RemainingTrackCount => System.Math.Max(0, UpcomingTracks.Count - DefaultVisibleTrackCount);

	/// <summary>
	/// Example: three remaining tracks read "Show 3 more tracks", and one reads "Show 1 more
	/// track".
	/// </summary>
	public string ShowMoreText => IsExpanded
		? "Show less"
		: RemainingTrackCount == 1
			? "Show 1 more track"
			: $"Show {RemainingTrackCount} more tracks";

	public Visibility ShowMoreVisibility => RemainingTrackCount > 0 ? Visibility.Visible : Visibility.Collapsed;

	public int TotalTrackCount
	{
		get => _totalTrackCount;
		set => SetField(ref _totalTrackCount, value);
	}

	/// <summary>
	/// Based on the queue's TotalCount, which can differ from UpcomingTracks.Count;
	/// UpdateFromQueueState raises this property's change itself.
	/// </summary>
	public string TrackCountText => TotalTrackCount == 1 ? "1 track" : $"{TotalTrackCount} tracks";

	public Visibility TrackListVisibility => UpcomingTracks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

	public Visibility EmptyQueueMessageVisibility => UpcomingTracks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>Per-source visibility for the pencil action. Collapsed on read-only sources.</summary>
	public Visibility EditQueueVisibility
	{
		get => _editQueueVisibility;
		private set => SetField(ref _editQueueVisibility, value);
	}

	public ICommand OpenQueueCommand { get; }
	public ICommand ToggleExpandCommand { get; }

    public async Task HandleNotification(ValsaNiaStreamPlaybackEndedNotification notification)
    {
        // Ignores notifications for other components and does nothing when nothing is attached.
        if (notification.AudioComponentId != AttachedAudioComponent?.Id)
        {
            return;
        }

        if (_queueCapability is null)
        {
            return;
        }

        await RefreshQueueState();
    }

	public override async Task Attach(IAudioComponent audioComponent)
	{
		// A null capability collapses the control and skips every queue read.
		_queueCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IQueueCapability>();

		await base.Attach(audioComponent);

		UpdateVisibility();

		if (audioComponent.Status == AudioComponentStatus.Connected && _queueCapability is not null)
		{
			await RefreshQueueState();
		}
	}

	public override async Task Detach()
	{
		await base.Detach();
		_queueCapability = null;
		UpcomingTracks.Clear();
		DisplayedTracks.Clear();
		// Going back to collapsed rebuilds DisplayedTracks only if the list was expanded; the edit
		// action returns to its default Visible state.
		IsExpanded = false;
		EditQueueVisibility = Visibility.Visible;
	}

    public Task HandleNotification(QueueChangedNotification notification)
        {
            if (notification.AudioComponentId != AttachedAudioComponent?.Id)
            {
                return Task.CompletedTask;
            }

            // The pushed state is applied directly, with no new read from the capability.
            _dispatcherService.Invoke(() => UpdateFromQueueState(notification.QueueState));
            return Task.CompletedTask;
        }

	protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
	{
		await base.OnAudioComponentStatusChangedNotification(notification);
		UpdateVisibility();

		if (notification.NewStatus == AudioComponentStatus.Connected && _queueCapability is not null)
		{
			await RefreshQueueState();
		}
	}

	protected override void UpdateVisibility()
	{
		if (_queueCapability is null)
		{
			Visibility = Visibility.Collapsed;
			return;
		}

		base.UpdateVisibility();
	}

	private async Task RefreshQueueState()
	{
		if (_queueCapability is null)
		{
			return;
		}

		try
		{
			// A null state or a thrown exception leaves the queue that is already shown unchanged.
			var state = await _queueCapability.GetQueueStateAsync();
			if (state is not null)
			{
				_dispatcherService.Invoke(() => UpdateFromQueueState(state));
			}
		}
		catch
		{
		}
	}

	private void UpdateFromQueueState(QueueState state)
	{
		// The edit action shows only when the queue is writable and the capability supports
		// editing; a null capability collapses it.
		EditQueueVisibility = !state.IsReadOnly && _queueCapability?.SupportsQueueEditing == true
			? Visibility.Visible
			: Visibility.Collapsed;

		TotalTrackCount = state.TotalCount;
		OnPropertyChanged(nameof(TrackCountText));

		UpcomingTracks.Clear();

		foreach (var track in state.Tracks)
		{
			UpcomingTracks.Add(new UpNextTrackItemViewModel
			{
				Position = track.Position,
				Title = track.Title,
				Artist = track.Artist,
				Duration = track.Duration.HasValue
					? track.Duration.Value.ToString(track.Duration.Value.Hours > 0 ? @"h\:mm\:ss" : @"m\:ss")
					: string.Empty,
				SourceName = track.SourceName ?? string.Empty,
				IsNextUp = track.Position == 1,
			});
		}

		RefreshDisplayedTracks();

		// These are computed from UpcomingTracks, so their changes must be raised by hand after
		// the rebuild.
		OnPropertyChanged(nameof(TrackListVisibility));
		OnPropertyChanged(nameof(EmptyQueueMessageVisibility));
	}

	private void RefreshDisplayedTracks()
	{
		DisplayedTracks.Clear();

		var tracksToShow = IsExpanded
			? UpcomingTracks
			: UpcomingTracks.Take(DefaultVisibleTrackCount);

		foreach (var track in tracksToShow)
		{
			DisplayedTracks.Add(track);
		}

		// These are computed from UpcomingTracks and IsExpanded, so each rebuild raises their
		// changes.
		OnPropertyChanged(nameof(RemainingTrackCount));
		OnPropertyChanged(nameof(ShowMoreText));
		OnPropertyChanged(nameof(ShowMoreVisibility));
	}
    private async void OnToggleShuffle()
    {
	    // Does nothing without a queue capability; exceptions from the call are caught and
	    // dropped.
	    if (_queueCapability is null)
	    {
		    return;
		}
	    
	    try
	    {
		    await _queueCapability.ToggleShuffleAsync();
	    }
	    catch
	    {
	    }
    }

    private async void OnCycleRepeat()
    {
	    if (_queueCapability is null)
	    {
		    return;
	    }
	    
	    try
	    {
		    await _queueCapability.CycleRepeatModeAsync();
	    }
	    catch
	    {
	    }
    }
}
