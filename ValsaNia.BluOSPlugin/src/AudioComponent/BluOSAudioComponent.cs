/*
 * Wraps a networked BluOS player as an audio component. StartConnecting parses the hostname and
 * connects with an 8-second limit that is linked to both the caller's token and disposal. Then,
 * under _connectionGate, it stores the player, connects each BluOS-aware capability, starts a ping
 * loop once a second and reports Connected. Capabilities reach the live player through
 * TryGetBluPlayer and report failures through HandleConnectionError, and the ping loop does the
 * same when a ping fails. Every teardown path (failed connect, lost connection or Dispose) runs
 * Disconnect and then ChangeStatus, which publishes the old and new status with any error.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Blu4Net;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Contracts.Presentation;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent
{
    public class BluOSAudioComponent : INetworkedAudioComponent
    {
        /// <summary>
        /// Serialises the final connect step, connection-error teardown and Dispose, so a player is
        /// not stored once Dispose has set _disposed and a lost connection is reported once.
        /// </summary>
        private readonly object _connectionGate = new();
        /// <summary>
        /// Cancelled by Dispose and linked into the connect timeout, so a pending BluPlayer.Connect
        /// is abandoned when the component is disposed.
        /// </summary>
        private readonly CancellationTokenSource _disposedCancellation = new();
        private bool _disposed;
        /// <summary>
        /// With a 1-second delay and a 1-second ping timeout, an unreachable device is noticed
        /// roughly two seconds after the last good ping.
        /// </summary>
        private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Non-null only while a connection is established; readers copy it to a local first
        /// because Disconnect may clear it from another thread.
        /// </summary>
        private BluPlayer? _bluPlayer;
        /// <summary>
        /// Cancels the current ping loop; a new source is created on each successful connect.
        /// </summary>
        private CancellationTokenSource? _healthMonitorCts;
        private readonly INotificationService _notificationService;
        private readonly ICommandService _commandService;

        public string Id { get; }
        public string Brand { get; }
        public string Model { get; }
        public string Hostname { get; set; }
        public AudioComponentStatus Status { get; private set; }
        public ICapability[] Capabilities { get; }
        public bool HasSettings => true;

        public BluOSAudioComponent(string id, string brand, string model, string hostname, INotificationService notificationService, ICommandService commandService, IServiceProvider serviceProvider, IAudioComponentManager audioComponentManager)
        {
            Id = id;
            Brand = brand;
            Model = model;
            Hostname = hostname;

            Status = AudioComponentStatus.NotConnected;

            // The order of this array is the order in which BluOS-aware capabilities are connected
            // and disconnected; the two preset capabilities differ only in the component role they
            // serve.
            Capabilities =
            [
                new BluOSVolumeControlCapability(this, serviceProvider),
                new BluOSSoundControlCapability(this, notificationService, serviceProvider.GetService<ILogger<BluOSSoundControlCapability>>()),
                new BluOSDeviceSettingsCapability(this),
                new BluOSInputSelectionCapability(this, serviceProvider, notificationService),
                new BluOSNowPlayingUpdatesCapability(this, serviceProvider),
                new BluOSPlaybackControlCapability(this, serviceProvider),
                new BluOSPlaybackPositionControlCapability(this),
                new BluOSPresetCapability(this) { ComponentType = AudioComponentType.MusicPlayer },
                new BluOSPresetCapability(this) { ComponentType = AudioComponentType.Amplifier },
                new BluOSQueueCapability(this, serviceProvider),
                new BluOSSearchCapability(this),
                new BluOSBrowseCapability(this),
                new BluOSLocalFilePlaybackCapability(this),
                new BluOSDeviceLinkCapability(this, audioComponentManager)
            ];
            _notificationService = notificationService;
            _commandService = commandService;
        }

        /// <summary>
        /// Failures, including the 8-second timeout and cancellation by disposal, are not thrown;
        /// they end in NotConnected with the exception attached to the notification.
        /// </summary>
        public async Task StartConnecting(CancellationToken token)
        {
            if (_disposed)
            {
                return;
            }

            // Only an attempt already in progress is skipped; a call while Connected goes through
            // and starts a new connection.
            if (Status == AudioComponentStatus.Connecting)
            {
                return;
            }

            ChangeStatus(AudioComponentStatus.Connecting);

            try
            {
                var uri = BluOSAddress.Parse(Hostname);
                // Fires on whichever comes first: the caller's token, Dispose, or 8 seconds
                // elapsing; the using disposes it when the method exits.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _disposedCancellation.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                var player = await BluPlayer.Connect(
                    uri,
                    CultureInfo.InvariantCulture,
                    timeout.Token).ConfigureAwait(false);

                // Connect awaited outside the lock, so cancellation and disposal are checked again
                // here; if Dispose ran meanwhile, the new player is dropped and the status Dispose
                // set remains.
                lock (_connectionGate)
                {
                    timeout.Token.ThrowIfCancellationRequested();
                    if (_disposed)
                    {
                        return;
                    }

                    // Set before the capability loop and before the ping loop, which reads
                    // _bluPlayer on its first tick.
                    _bluPlayer = player;

                    foreach (var connectable in Capabilities.OfType<IBluOSAudioComponentCapability>())
                    {
                        connectable.Connect();
                    }

                    StartHealthMonitor();
                    ChangeStatus(AudioComponentStatus.Connected);
                }
            }
            catch (Exception e)
            {
                // Undoes whatever part of the attempt succeeded (ping loop, capability
                // connections, stored player) before the failure is published.
                Disconnect();
                ChangeStatus(AudioComponentStatus.NotConnected, e);
            }
        }

        public Task ShowSettings()
        {
            var showSettingsCommand = new ShowSettingsCommand("favorite-devices", Id);
            return _commandService.ExecuteCommand(showSettingsCommand);
        }

        public async Task<AudioComponentSnapshot> ReadStatusAsync(CancellationToken cancellationToken)
        {
            // Throws when not connected rather than returning an empty snapshot; a missing player
            // state becomes "Unknown".
            var bluPlayer = _bluPlayer ?? throw new global::System.IO.IOException("The device is not connected.");
            var result = await bluPlayer.ReadStatusAsync(cancellationToken).ConfigureAwait(false);

            return new AudioComponentSnapshot(
                result.State ?? "Unknown",
                result.InputId,
                result.Title1,
                result.Title2);
        }

        /// <summary>
        /// Returns false whenever no connection is held; the browse capability then returns empty
        /// results or does nothing.
        /// </summary>
        internal bool TryGetBluPlayer(out BluPlayer bluPlayer)
        {
            if (_bluPlayer is { } value) 
            {
                bluPlayer = value;
                return true;
            }

            bluPlayer = null;
            return false;
        }

        private void Disconnect()
        {
            StopHealthMonitor();

            foreach (var connectable in Capabilities.OfType<IBluOSAudioComponentCapability>())
            {
                connectable.Disconnect();
            }

            // After this, TryGetBluPlayer returns false and the ping loop exits at its next tick.
            _bluPlayer = null;
        }

        private void StartHealthMonitor()
        {
            // Stopping first keeps at most one ping loop per component.
            StopHealthMonitor();
            _healthMonitorCts = new CancellationTokenSource();
            // Started without awaiting; the loop ends on its own when this token is cancelled or
            // the player is cleared.
            RunHealthMonitor(_healthMonitorCts.Token);
        }

        private void StopHealthMonitor()
        {
            // Cancelling before disposing wakes the running loop's Task.Delay or Ping with
            // OperationCanceledException, which the loop swallows.
            _healthMonitorCts?.Cancel();
            _healthMonitorCts?.Dispose();
            _healthMonitorCts = null;
        }

        /// <summary>
        /// After each interval, pings the current player; the first failed ping reports a lost
        /// connection and ends the loop.
        /// </summary>
        private async Task RunHealthMonitor(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(HealthCheckInterval, cancellationToken).ConfigureAwait(false);
                    var bp = _bluPlayer;
                    if (bp == null)
                    {
                        break;
                    }

                    var ok = await bp.Ping(HealthCheckTimeout, cancellationToken).ConfigureAwait(false);
                    if (!ok)
                    {
                        // Like a capability's connection error, this tears down under _connectionGate
                        // and only while Connected, so it cannot race Dispose or report twice.
                        HandleConnectionError(new AudioComponentConnectionLostException("Device is no longer reachable."));
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
        {
            // Published on every call, even when the status does not change, with the previous
            // status captured before overwriting.
            var oldStatus = Status;
            Status = newStatus;

            var notification = new AudioComponentStatusChangedNotification(this, oldStatus, newStatus, error);
            _notificationService.Notify(notification);
        }

        /// <summary>
        /// Forwards to the first now-playing capability and does nothing if none is present.
        /// </summary>
        internal async Task PlaybackStateChanged()
        {
            var bluOSNowPlayingUpdatesCapability  = Capabilities.OfType<BluOSNowPlayingUpdatesCapability>().FirstOrDefault();
            if (bluOSNowPlayingUpdatesCapability == null )
            {
                return;
            }
            await bluOSNowPlayingUpdatesCapability.PlaybackStateChanged();
        }

        internal void HandleConnectionError(Exception exception)
        {
            lock (_connectionGate)
            {
                // Errors arriving after disposal or while not Connected are dropped, so a second
                // report from another capability or the ping loop after teardown has no effect.
                if (_disposed || Status != AudioComponentStatus.Connected)
                {
                    return;
                }
                Disconnect();
                ChangeStatus(AudioComponentStatus.NotConnected, exception);
            }
        }

        /// <summary>
        /// Idempotent: the first call cancels any in-flight connect, tears down and publishes
        /// NotConnected; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            lock (_connectionGate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _disposedCancellation.Cancel();
                Disconnect();
                ChangeStatus(AudioComponentStatus.NotConnected);
            }
        }
    }
}
