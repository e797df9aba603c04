using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.ControlCards;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent
{
    /// <summary>
    /// Audio component representing the Tidal online music service.
    /// </summary>
    internal class TidalAudioComponent : IAudioComponent, IOnlineMusicService
    {
        private readonly Services.Api.ITidalApiService _tidalApiService;
        private readonly INotificationService _notificationService;
        private readonly ICommandService _commandService;
        private readonly ITidalDesktopApplicationService _tidalDesktopApplicationService;
        private readonly IAudioComponentControlCardService _audioComponentControlCardService;
        private readonly IServiceProvider _serviceProvider;
        private readonly IDispatcherService _dispatcherService;

        /// <summary>
        /// Timer for polling Tidal desktop application state.
        /// </summary>
        private Timer? _pollingTimer;

        /// <summary>
        /// Polling interval for checking Tidal desktop state.
        /// </summary>
        private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(2);

        public TidalAudioComponent(
            Services.Api.ITidalApiService tidalApiService,
            INotificationService notificationService,
            ICommandService commandService,
            ITidalDesktopApplicationService tidalDesktopApplicationService,
            IAudioComponentControlCardService audioComponentControlCardService,
            IServiceProvider serviceProvider,
            IDispatcherService dispatcherService)
        {
            _tidalApiService = tidalApiService;
            _notificationService = notificationService;
            _commandService = commandService;
            _tidalDesktopApplicationService = tidalDesktopApplicationService;
            _audioComponentControlCardService = audioComponentControlCardService;
            _serviceProvider = serviceProvider;
            _dispatcherService = dispatcherService;

            // Only capabilities that implement ITidalAudioComponentCapability are connected and
            // disconnected with the component.
            Capabilities =
            [
                new TidalPlaybackControlCapability(this, tidalDesktopApplicationService),
                new TidalPlaybackPositionControlCapability(this, tidalDesktopApplicationService),
                new TidalNowPlayingUpdatesCapability(this, tidalDesktopApplicationService, notificationService),
                new TidalToggleLikeSongCapability(this, tidalDesktopApplicationService, notificationService),
                new TidalBrowseCapability(this, tidalApiService),
                new TidalSearchCapability(this, tidalApiService)
            ];

            // Session events and the polling timer both feed UpdateConnectionState. A change is
            // therefore seen within one interval even when no event is raised.
            _tidalDesktopApplicationService.SessionAvailabilityChanged += OnSessionAvailabilityChanged;
        }

        /// <summary>
        /// Gets the unique identifier for this component.
        /// </summary>
        public string Id { get; } = "ValsaNia.TidalPlugin.Features.Tidal";

        /// <summary>
        /// Gets the brand name of the component.
        /// </summary>
        public string Brand { get; } = "Tidal";

        /// <summary>
        /// Gets the model name of the component.
        /// </summary>
        public string Model { get; } = string.Empty;

        /// <summary>
        /// Gets the current status of the component.
        /// </summary>
        public AudioComponentStatus Status { get; private set; } = AudioComponentStatus.Idle;

        /// <summary>
        /// Gets the capabilities provided by this component.
        /// </summary>
        public ICapability[] Capabilities { get; }

        public bool HasSettings => true;

        /// <summary>
        /// Starts connecting to the Tidal desktop application.
        /// </summary>
        public Task StartConnecting(CancellationToken token)
        {
            // Status becomes Connecting before the first check, which may move it straight on to
            // Connected or Idle.
            ChangeStatus(AudioComponentStatus.Connecting);

            foreach (var capability in Capabilities.OfType<ITidalAudioComponentCapability>())
            {
                capability.Connect();
            }

            // Perform an immediate check to set the correct initial state
            UpdateConnectionState();

            // Start polling to monitor Tidal state changes
            StartPolling();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the polling timer to continuously monitor Tidal desktop application state.
        /// </summary>
        private void StartPolling()
        {
            // Any earlier timer is disposed first, so calling StartConnecting twice leaves only
            // one timer.
            StopPolling();
            // The first tick comes after 2 s and then every 2 s on a thread-pool thread. The
            // immediate check in StartConnecting covers the first 2 s.
            _pollingTimer = new Timer(_ => UpdateConnectionState(), null, PollingInterval, PollingInterval);
        }

        /// <summary>
        /// Stops the polling timer if it is running.
        /// </summary>
        private void StopPolling()
        {
            _pollingTimer?.Dispose();
            _pollingTimer = null;
        }

        /// <summary>
        /// Event handler for session availability changes from the Tidal desktop application.
        /// </summary>
        private void OnSessionAvailabilityChanged(object? sender, TidalSessionAvailabilityChangedEventArgs e)
        {
            UpdateConnectionState();
        }

        /// <summary>
        /// Updates the component's connection state based on Tidal desktop application availability.
        /// </summary>
        private void UpdateConnectionState()
        {
            // Rules: a session gives Connected and no cards. Losing the session while Connected
            // gives the Linking card if the desktop runs, otherwise Not Running. With the desktop
            // off, the status is Idle with the Not Running card. A running desktop without a
            // session gives Connecting with the Linking card.
            var isConnected = Status == AudioComponentStatus.Connected;
            var isDesktopRunning = _tidalDesktopApplicationService.IsTidalDesktopRunning;
            var isSessionAvailable = _tidalDesktopApplicationService.IsTidalSessionAvailable;

            // A session became available - transition to Connected
            if (isSessionAvailable && !isConnected)
            {
                ChangeStatus(AudioComponentStatus.Connected);
                // Hide both the 'Not Running' and 'Linking' cards
                HideAllCards();
                // A session counts as connected even if the desktop-running flag reads false,
                // because the later checks are skipped.
                return;
            }

            // Component was connected before but the session is gone
            if (!isSessionAvailable && isConnected)
            {
                if (isDesktopRunning)
                {
                    // Desktop still running - another client may have connected briefly
                    ChangeStatus(AudioComponentStatus.Connecting);
                    ShowTidalLinkingCard();
                }
                else
                {
                    // Desktop process is gone
                    ChangeStatus(AudioComponentStatus.Idle);
                    ShowTidalIsNotRunningCard();
                }
                return;
            }

            if (!isDesktopRunning)
            {
                // Desktop is not running - show 'not running' card
                ChangeStatus(AudioComponentStatus.Idle);
                // Repeats on every tick while the desktop is off. ChangeStatus has no equality
                // check, so each tick sends a notification and re-adds the card.
                ShowTidalIsNotRunningCard();
                return;
            }

            if (isDesktopRunning && !isSessionAvailable)
            {
                // Desktop is running but session is not available yet - show Linking card
                if (Status != AudioComponentStatus.Connecting)
                {
                    ChangeStatus(AudioComponentStatus.Connecting);
                }
                ShowTidalLinkingCard();
            }
        }

        /// <summary>
        /// Shows the settings for the component.
        /// </summary>
        public Task ShowSettings()
        {
            var command = new ShowSettingsCommand("tidal", null);
            return _commandService.ExecuteCommand(command);
        }

        /// <summary>
        /// Disconnects from the component and stops polling.
        /// </summary>
        private void Disconnect()
        {
            // Stop polling
            StopPolling();

            // Disconnect all capabilities
            foreach (var capability in Capabilities.OfType<ITidalAudioComponentCapability>())
            {
                // Polling is stopped before this loop, so no new tick is scheduled while the
                // capabilities disconnect.
                capability.Disconnect();
            }
        }

        /// <summary>
        /// Changes the component's status and notifies subscribers.
        /// </summary>
        /// <param name="newStatus">The new status to set.</param>
        /// <param name="error">Optional error exception if the status change is due to an error.</param>
        private void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
        {
            // Subscribers get both the old and the new status. The notification is sent even when
            // the two are equal.
            var previousStatus = Status;
            Status = newStatus;

            // Emit notification with both current and previous status
            var notification =
                new AudioComponentStatusChangedNotification(this, previousStatus, newStatus, error);
            _notificationService.Notify(notification);
        }

        /// <summary>
        /// Shows the TidalIsNotRunningCard in the audio component control card.
        /// </summary>
        private void ShowTidalIsNotRunningCard()
        {
            // The key must match the one used in the removal below and in HideAllCards, or the
            // card is duplicated or never removed.
            var controlCard = new AudioComponentCardControlEntry(
                audioComponent: this,
                key: nameof(TidalIsNotRunningCardViewModel),
                visibleForType: AudioComponentType.OnlineMusicService,
                control: () => _serviceProvider.GetRequiredService<Controls.ControlCards.TidalIsNotRunningCardViewModel>(),
                createView: () => new Controls.ControlCards.TidalIsNotRunningCard());

            // Remove any existing entry first
            _audioComponentControlCardService.RemoveControlFromCard(Id, nameof(TidalIsNotRunningCardViewModel));

            // Add the new control card entry
            _audioComponentControlCardService.AddControlToCard(controlCard);
        }

        /// <summary>
        /// Shows the TidalLinkingCard in the audio component control card (shown while
        /// waiting for Tidal to provide a session).
        /// </summary>
        private void ShowTidalLinkingCard()
        {
            // The linking card has no view model, so the control factory returns null.
            var controlCard = new AudioComponentCardControlEntry(
                audioComponent: this,
                key: nameof(Controls.ControlCards.TidalLinkingCard),
                visibleForType: AudioComponentType.OnlineMusicService,
                control: () => null!,
                createView: () => new Controls.ControlCards.TidalLinkingCard());

            // Remove any existing linking card first; it is dismissed when TIDAL connects.
            _audioComponentControlCardService.RemoveControlFromCard(Id, nameof(Controls.ControlCards.TidalLinkingCard));

            // Add the linking control card entry
            _audioComponentControlCardService.AddControlToCard(controlCard);
        }

        /// <summary>
        /// Hides all TIDAL control cards.
        /// </summary>
        private void HideAllCards()
        {
            _audioComponentControlCardService.RemoveControlFromCard(Id, nameof(TidalIsNotRunningCardViewModel));
            _audioComponentControlCardService.RemoveControlFromCard(Id, nameof(Controls.ControlCards.TidalLinkingCard));
        }

        /// <summary>
        /// Disposes resources held by the component.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribes first so a session event during teardown cannot change the status after
            // the final Idle notification.
            _tidalDesktopApplicationService.SessionAvailabilityChanged -= OnSessionAvailabilityChanged;
            Disconnect();
            ChangeStatus(AudioComponentStatus.Idle);
        }
    }

    internal class TidalAudioComponentRegistration : AudioComponentRegistration
    {
        public TidalAudioComponentRegistration(TidalFeature tidalFeature) : base(
            id: "ValsaNia.TidalPlugin.Features.Tidal",
            audioComponentProvider: tidalFeature,
            elementText: "Tidal",
            title: "Tidal Music Service",
            brand: "Tidal",
            icon: tidalFeature.Icon,
            supportedTypes:
            [
                AudioComponentType.OnlineMusicService
            ],
            modelName: "Tidal")
        {
            // The id is the same string as TidalAudioComponent.Id and the one the settings card
            // selects, so all three must stay equal.
            IsLocalSoftware = true;
            IsOnlineMusicService = true;
        }
    }
}
