/*
 * Adapts a Spotify service to the host's audio component contract by mapping the service's
 * authentication state onto a Disconnected, Connecting or Connected status. StartConnecting moves
 * a disconnected component to Connecting, awaits a session restore and then re-reads
 * authentication. The service's AuthenticationChanged event later feeds the same status update. On
 * entering Connected, each capability implementing ISpotifyAudioComponentCapability is connected,
 * and on leaving Connected each is disconnected. Every status change is published as a
 * notification, and all status handling runs under one lock that Dispose also takes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent
{
    public class SpotifyAudioComponent : IAudioComponent, IDisposable, IOnlineMusicService
    {
        private readonly ISpotifyService _spotifyService;
        private readonly INotificationService _notificationService;
        private readonly ICommandService _commandService;
        private bool _disposed;

        public string Id { get; }
        public string Brand { get; }
        public string Model { get; }
        public AudioComponentStatus Status { get; private set; }
        public ICapability[] Capabilities { get; }
        internal INotificationService NotificationService => _notificationService;
        public bool HasSettings => true;
        public string DisconnectedSettingsAction => "Set up Spotify";
        public string DisconnectedSettingsMessage =>
            "Spotify isn't connected. Open settings to connect your account or retry your saved sign-in.";

        /// <summary>
        /// Guards Status and _disposed so that StartConnecting, an authentication event and Dispose
        /// cannot interleave their check-then-change steps.
        /// </summary>
        private readonly object _connectionLock = new();

        public SpotifyAudioComponent(ISpotifyService spotifyService, INotificationService notificationService, ICommandService commandService)
        {
            Id = "ValsaNia.SpotifyPlugin.Features.Spotify";
            Brand = "Spotify";
            Model = string.Empty;
            Status = AudioComponentStatus.Disconnected;
            _spotifyService = spotifyService;
            _notificationService = notificationService;
            _commandService = commandService;
            // Capabilities are built once and each receives this component; only those
            // implementing ISpotifyAudioComponentCapability are connected and disconnected as the
            // status changes.
            Capabilities =
            [
                new SpotifyPlaybackControlCapability(this, spotifyService),
                new SpotifyPlaybackPositionControlCapability(this, spotifyService),
                new SpotifyNowPlayingUpdatesCapability(this, spotifyService, notificationService),
                new SpotifyToggleLikeSongCapability(this, spotifyService, notificationService),
                new SpotifyPlaybackDeviceSelectionCapability(this, spotifyService, notificationService),
                new SpotifyQueueCapability(this, spotifyService, notificationService),
                new SpotifyBrowseCapability(this, spotifyService),
                new SpotifySearchCapability(this, spotifyService)
            ];

            // Unsubscribed in Dispose, and the handler also ignores any event that arrives after
            // disposal.
            _spotifyService.AuthenticationChanged += OnAuthenticationChanged;
        }

        public async Task StartConnecting(CancellationToken token)
        {
            lock (_connectionLock)
            {
                // Only a live, uncancelled, Disconnected component starts connecting, so repeated
                // calls while Connecting or Connected do nothing.
                if (_disposed || token.IsCancellationRequested || Status != AudioComponentStatus.Disconnected)
                    return;

                // No restore is attempted here; the status is resolved at once. With a Disabled,
                // unauthenticated service the status stays Disconnected, but notifyWhenUnchanged
                // still publishes a Disconnected notification.
                if (_spotifyService.IsAuthenticated || _spotifyService.Status == SpotifyConnectionStatus.Disabled)
                {
                    UpdateConnectionStatus(notifyWhenUnchanged: true);
                    return;
                }

                ChangeStatus(AudioComponentStatus.Connecting);
            }

            // The restore runs outside the lock because C# does not allow await inside a lock
            // statement; the token is checked only before this point.
            await _spotifyService.TryRestoreSessionAsync();
            // Called directly instead of waiting for the event, so a restore that leaves
            // authentication unchanged still moves the status off Connecting: Connecting differs
            // from the computed Disconnected, so ChangeStatus runs.
            OnAuthenticationChanged(this, _spotifyService.IsAuthenticated);
        }

        private void OnAuthenticationChanged(object? sender, bool isAuthenticated)
        {
            lock (_connectionLock)
            {
                if (_disposed)
                    return;

                UpdateConnectionStatus();
            }
        }

        /// <summary>
        /// The target status comes only from IsAuthenticated and is never Connecting. Capabilities
        /// are connected once on each entry into Connected and disconnected once on each exit.
        /// </summary>
        private void UpdateConnectionStatus(bool notifyWhenUnchanged = false)
        {
            AudioComponentStatus status = _spotifyService.IsAuthenticated
                ? AudioComponentStatus.Connected
                : AudioComponentStatus.Disconnected;

            // An unchanged status normally produces no notification and no capability calls.
            if (Status == status)
            {
                if (notifyWhenUnchanged)
                    ChangeStatus(status);
                return;
            }

            if (status == AudioComponentStatus.Connected)
            {
                foreach (ISpotifyAudioComponentCapability capability in Capabilities.OfType<ISpotifyAudioComponentCapability>())
                    capability.Connect();
            }
            else if (Status == AudioComponentStatus.Connected)
            {
                // A move from Connecting to Disconnected skips this, because the capabilities were
                // never connected.
                Disconnect();
            }

            // Capabilities are connected or disconnected before the status notification goes out.
            ChangeStatus(status);
        }

        public Task ShowSettings()
        {
            // Delegates to the host's command service and identifies this plugin's settings page
            // as "spotify".
            var command = new ShowSettingsCommand(pluginId: "spotify");
            return _commandService.ExecuteCommand(command);
        }

        private void Disconnect()
        {
            foreach (ISpotifyAudioComponentCapability capability in Capabilities.OfType<ISpotifyAudioComponentCapability>())
                capability.Disconnect();
        }

        /// <summary>
        /// Status is set before notifying, so handlers that read Status see the new value. Every
        /// call here leaves error null.
        /// </summary>
        private void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
        {
            AudioComponentStatus oldStatus = Status;
            Status = newStatus;
            var notification = new AudioComponentStatusChangedNotification(this, oldStatus, newStatus, error);
            _notificationService.Notify(notification);
        }

        public void Dispose()
        {
            lock (_connectionLock)
            {
                if (_disposed)
                    return;

                _disposed = true;
                _spotifyService.AuthenticationChanged -= OnAuthenticationChanged;
                // A Connecting component is only marked Disconnected. A restore still in flight
                // finds _disposed set when it reaches OnAuthenticationChanged.
                if (Status == AudioComponentStatus.Connected)
                    Disconnect();
                if (Status != AudioComponentStatus.Disconnected)
                    ChangeStatus(AudioComponentStatus.Disconnected);
            }
        }
    }
}
