/*
 * Tracks whether the Tidal desktop app is running and has a usable session, turns that into a
 * component status and an on-screen connection card, and exposes playback, browse and search
 * capabilities. StartConnecting connects each capability that implements the Tidal capability
 * interface, checks the state once, then rechecks it every two seconds on a timer and on each
 * session-availability event from the desktop service. Status changes go out as notifications, and
 * card updates are marshalled through the dispatcher. Dispose stops polling, disconnects the
 * capabilities, hides the card and leaves the status at NotConnected.
 */
using System.Linq;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

internal class TidalAudioComponent : IAudioComponent, IDisposable, IOnlineMusicService
{
	private readonly ITidalApiService _tidalApiService;

	private readonly INotificationService _notificationService;

	private readonly ICommandService _commandService;

	private readonly ITidalDesktopApplicationService _tidalDesktopApplicationService;

	private readonly ITidalPresentation _presentation;

	private readonly IServiceProvider _serviceProvider;

	private readonly IDispatcherService _dispatcherService;

	private Timer? _pollingTimer;

	private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(2.0);

	private bool _connecting;

	private bool _disposed;

	/// <summary>
	/// Last running/connected pair handed to the presentation; it is null until the first card is
	/// shown, so the first PresentState call always goes through.
	/// </summary>
	private (bool Running, bool Connected)? _presentedState;

	public string Id { get; } = "ValsaNia.TidalPlugin.Features.Tidal";


	public string Brand { get; } = "Tidal";


	public string Model { get; } = string.Empty;


	public AudioComponentStatus Status { get; private set; }

	public ICapability[] Capabilities { get; }

	public bool HasSettings => true;

	public TidalAudioComponent(ITidalApiService tidalApiService, INotificationService notificationService, ICommandService commandService, ITidalDesktopApplicationService tidalDesktopApplicationService, ITidalPresentation presentation, IServiceProvider serviceProvider, IDispatcherService dispatcherService)
	{
		_tidalApiService = tidalApiService;
		_notificationService = notificationService;
		_commandService = commandService;
		_tidalDesktopApplicationService = tidalDesktopApplicationService;
		_presentation = presentation;
		_serviceProvider = serviceProvider;
		_dispatcherService = dispatcherService;
		Capabilities = new ICapability[4]
		{
			new TidalPlaybackControlCapability(this, tidalDesktopApplicationService),
			new TidalPlaybackPositionControlCapability(this, tidalDesktopApplicationService),
			new TidalBrowseCapability(this, tidalApiService),
			new TidalSearchCapability(this, tidalApiService)
		};
		// The now-playing and like-song capabilities are appended only when the desktop service
		// reports track information, so Capabilities holds either four or six entries.
		if (tidalDesktopApplicationService.SupportsTrackInformation)
		{
			Capabilities = Capabilities.Concat(new ICapability[2]
			{
				new TidalNowPlayingUpdatesCapability(this, tidalDesktopApplicationService, notificationService),
				new TidalToggleLikeSongCapability(this, tidalDesktopApplicationService, notificationService)
			}).ToArray();
		}
		_tidalDesktopApplicationService.SessionAvailabilityChanged += OnSessionAvailabilityChanged;
	}

	public Task StartConnecting(CancellationToken token)
	{
		_connecting = true;
		ChangeStatus(AudioComponentStatus.Connecting);
		foreach (ITidalAudioComponentCapability tidalAudioComponentCapability in Capabilities.OfType<ITidalAudioComponentCapability>())
		{
			tidalAudioComponentCapability.Connect();
		}
		// Checking at once sets the first status and card without waiting for the timer's first
		// two-second tick.
		UpdateConnectionState();
		StartPolling();
		return Task.CompletedTask;
	}

	private void StartPolling()
	{
		// Disposing any earlier timer first keeps a repeated StartConnecting from leaving two
		// timers polling.
		StopPolling();
		_pollingTimer = new Timer(delegate
		{
			UpdateConnectionState();
		}, null, PollingInterval, PollingInterval);
	}

	private void StopPolling()
	{
		_pollingTimer?.Dispose();
		_pollingTimer = null;
	}

	private void OnSessionAvailabilityChanged(object? sender, TidalSessionAvailabilityChangedEventArgs e)
	{
		UpdateConnectionState();
	}

	private void UpdateConnectionState()
	{
		// Timer ticks and session events that arrive before StartConnecting or after Dispose
		// change nothing.
		if (!_connecting || _disposed)
		{
			return;
		}
		bool flag = Status == AudioComponentStatus.Connected;
		bool isTidalDesktopRunning = _tidalDesktopApplicationService.IsTidalDesktopRunning;
		bool isTidalSessionAvailable = _tidalDesktopApplicationService.IsTidalSessionAvailable;
		// The first two branches handle a session that appears or disappears relative to
		// Connected; for example, losing the session while the app still runs gives Connecting
		// with the linking card.
		if (isTidalSessionAvailable && !flag)
		{
			ChangeStatus(AudioComponentStatus.Connected);
			HideAllCards();
		}
		else if (!isTidalSessionAvailable && flag)
		{
			if (isTidalDesktopRunning)
			{
				ChangeStatus(AudioComponentStatus.Connecting);
				ShowTidalLinkingCard();
			}
			else
			{
				ChangeStatus(AudioComponentStatus.NotConnected);
				ShowTidalIsNotRunningCard();
			}
		}
		else if (!isTidalDesktopRunning)
		{
			ChangeStatus(AudioComponentStatus.NotConnected);
			ShowTidalIsNotRunningCard();
		}
		else if (isTidalDesktopRunning && !isTidalSessionAvailable)
		{
			if (Status != AudioComponentStatus.Connecting)
			{
				ChangeStatus(AudioComponentStatus.Connecting);
			}
			ShowTidalLinkingCard();
		}
	}

	public Task ShowSettings()
	{
		// Opens the settings page under the key "tidal".
		ShowSettingsCommand cmd = new ShowSettingsCommand("tidal", null);
		return _commandService.ExecuteCommand(cmd);
	}

	private void Disconnect()
	{
		StopPolling();
		foreach (ITidalAudioComponentCapability tidalAudioComponentCapability in Capabilities.OfType<ITidalAudioComponentCapability>())
		{
			tidalAudioComponentCapability.Disconnect();
		}
	}

	private void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
	{
		// Returning on an unchanged status means two-second polling with the app closed does not
		// send a notification on every tick.
		if (Status == newStatus)
		{
			return;
		}
		AudioComponentStatus oldStatus = Status;
		Status = newStatus;
		AudioComponentStatusChangedNotification notification = new AudioComponentStatusChangedNotification(this, oldStatus, newStatus, error);
		_notificationService.Notify(notification);
	}

	private void ShowTidalIsNotRunningCard()
	{
		PresentState(running: false, connected: false);
	}

	private void ShowTidalLinkingCard()
	{
		PresentState(running: true, connected: false);
	}

	private void HideAllCards()
	{
		PresentState(running: true, connected: true);
	}

	private void PresentState(bool running, bool connected)
	{
		// Skipping an unchanged pair keeps polling from re-showing the same card through the
		// dispatcher every two seconds.
		if (_presentedState == (running, connected))
		{
			return;
		}
		_presentedState = (running, connected);
		_dispatcherService.Invoke(delegate
		{
			// Checked again inside the delegate because Dispose may run between queuing and
			// execution.
			if (!_disposed)
			{
				_presentation.ShowConnectionState(this, running, connected);
			}
		});
	}

	public void Dispose()
	{
		// These flags are set first, so any later UpdateConnectionState call returns before it can
		// change the status or the card.
		_disposed = true;
		_connecting = false;
		_dispatcherService.Invoke(delegate
		{
			_presentation.HideConnectionState(Id);
		});
		_tidalDesktopApplicationService.SessionAvailabilityChanged -= OnSessionAvailabilityChanged;
		Disconnect();
		// A notification is sent only if the status was not already NotConnected.
		ChangeStatus(AudioComponentStatus.NotConnected);
	}
}
