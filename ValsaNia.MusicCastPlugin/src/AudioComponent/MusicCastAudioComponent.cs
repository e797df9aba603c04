/*
 * Keeps one networked receiver's connection and the fixed set of capabilities that share its
 * client. StartConnecting creates a client and a linked cancellation source under _connectionLock,
 * then reads the device features outside the lock. When it takes the lock again, it uses a
 * generation counter to see whether Dispose or a failure path tore the connection down in the
 * meantime. Capabilities read MusicCastClient and Status. They are connected after the event
 * listener starts and disconnected before the client is disposed. Each status change publishes a
 * notification carrying the old status, the new status and an optional error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastClient.Diagnostics;
using ValsaNia.MusicCastClient.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

public class MusicCastAudioComponent : INetworkedAudioComponent
{
    private readonly INotificationService _notificationService;
    private readonly ICommandService _commandService;
    private readonly ILogger<MusicCastAudioComponent> _logger;
    private readonly MusicCastFailureLogger _failures;

    private MusicCast? _musicCastClient;
    private CancellationTokenSource? _connectionCts;
    /// <summary>
    /// Incremented for each new attempt and for every teardown. Code that resumes after an await
    /// compares its captured value with this field to tell whether its attempt is still the current
    /// one.
    /// </summary>
    private long _connectionGeneration;
    /// <summary>
    /// Hostname used by the last attempt. The failure logger is reset only when Hostname differs
    /// from it, compared case-insensitively, so retries against the same host do not reset it here.
    /// </summary>
    private string? _connectionHostname;
    private readonly object _connectionLock = new();

    /// <summary>
    /// Read-only access for capabilities; never reconnect or mutate connection state.
    /// </summary>
    internal MusicCast? MusicCastClient => _musicCastClient;

    internal ILogger Logger => _logger;
    internal MusicCastFailureLogger Failures => _failures;

    public string Id { get; }
    public string Brand { get; }
    public string Model { get; }
    /// <summary>
    /// The client is built from Hostname inside StartConnecting, so changing this value affects
    /// only the next connection attempt.
    /// </summary>
    public string Hostname { get; set; }

    public AudioComponentStatus Status { get; private set; } = AudioComponentStatus.NotConnected;
    public ICapability[] Capabilities { get; }
    public bool HasSettings => true;

    public MusicCastAudioComponent(string id, string brand, string model, string hostname, INotificationService notificationService, ICommandService commandService, ILoggerFactory loggerFactory, IAudioComponentManager audioComponentManager, ValsaNia.Contracts.Features.Settings.IUserSettings userSettings)
    {
        Id = id;
        Brand = brand;
        Model = model;
        Hostname = hostname;
        Status = AudioComponentStatus.NotConnected;
        _notificationService = notificationService;
        _commandService = commandService;
        _logger = loggerFactory.CreateLogger<MusicCastAudioComponent>();
        _failures = new MusicCastFailureLogger(_logger);
        // SetPowerCapabilityEnabled calls Single on this array, so it must hold exactly one
        // MusicCastPowerControlCapability. The two preset capabilities differ only in
        // ComponentType.
        Capabilities =
        [
            new MusicCastVolumeControlCapability(this, notificationService),
            new MusicCastSoundControlCapability(this, notificationService),
            new MusicCastDeviceSettingsCapability(this),
            new MusicCastPowerControlCapability(this, notificationService),
            new MusicCastInputSelectionCapability(this, notificationService),
            new MusicCastNowPlayingUpdatesCapability(this, notificationService),
            new MusicCastPlaybackControlCapability(this),
            new MusicCastPresetCapability(this) { ComponentType = AudioComponentType.Amplifier },
            new MusicCastPresetCapability(this) { ComponentType = AudioComponentType.MusicPlayer },
            new MusicCastDeviceLinkCapability(this, audioComponentManager)
        ];
    }

    // The _connectionLock synchronizes setup and teardown state transitions.
    public async Task StartConnecting(CancellationToken token)
    {
        // These locals record what this call created and whether it began a transition, so the
        // catch block can act on its own attempt only.
        MusicCast? musicCastClient = null;
        CancellationTokenSource? connectionCts = null;
        long connectionGeneration = -1;
        bool connectionTransitionStarted = false;

        try
        {
            lock (_connectionLock)
            {
                // A call made while another attempt is in flight, or while already connected,
                // returns without doing anything.
                if (Status is AudioComponentStatus.Connecting or AudioComponentStatus.Connected)
                    return;

                var generation = _connectionGeneration + 1;
                _connectionGeneration = generation;
                connectionGeneration = generation;

                if (!string.Equals(_connectionHostname, Hostname, StringComparison.OrdinalIgnoreCase))
                {
                    _failures.Reset("connecting");
                    _connectionHostname = Hostname;
                }

                connectionTransitionStarted = true;
                ChangeStatus(AudioComponentStatus.Connecting);

                // The linked token fires when the caller's token is cancelled or when
                // DisconnectCore cancels _connectionCts.
                connectionCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                musicCastClient = new MusicCast(Hostname, _logger, _failures);
                _connectionCts = connectionCts;
                _musicCastClient = musicCastClient;
                // Power stays disabled until the features response shows that the main zone
                // supports power.
                SetPowerCapabilityEnabled(false);
            }

            // This runs outside the lock, so Dispose or a failure path can tear the connection
            // down before the response arrives.
            var features = await musicCastClient.GetFeaturesAsync(connectionCts.Token).ConfigureAwait(false);
            var hasMainPower = SupportsZoneFunction(features, "main", "power");

            lock (_connectionLock)
            {
                // A teardown during the await has already bumped the generation and disposed this
                // client, so this attempt leaves quietly without changing status.
                if (!IsCurrentConnection(connectionGeneration, musicCastClient, connectionCts))
                    return;

                // Handles a cancellation that arrived without GetFeaturesAsync throwing.
                if (connectionCts.IsCancellationRequested)
                {
                    InvalidateAndDisconnect();
                    ChangeStatus(AudioComponentStatus.NotConnected);
                    return;
                }

                SetPowerCapabilityEnabled(hasMainPower);

                // The listener starts before the capabilities connect, and all of this happens
                // under the lock.
                musicCastClient.StartEventListener();
                foreach (var capability in Capabilities.OfType<IMusicCastAudioComponentCapability>())
                    capability.Connect();

                _failures.Reset("connecting");
                ChangeStatus(AudioComponentStatus.Connected);
            }
        }
        catch (Exception ex)
        {
            // Cancellations of our own connection attempt tear down the connection but are not reported as failures.
            var shouldHandleError = false;

            // An OperationCanceledException counts as this attempt's own cancellation only if its
            // linked source was cancelled. Any other exception is reported as a failure.
            bool isCancellationException = ex is OperationCanceledException &&
                                           (connectionCts?.IsCancellationRequested ?? false);

            lock (_connectionLock)
            {
                // Only the current attempt reacts. If a teardown already bumped the generation,
                // the cleanup was done there.
                if (connectionTransitionStarted && connectionGeneration == _connectionGeneration)
                {
                    shouldHandleError = true;
                    // The fields hold a different object when the exception was thrown inside the
                    // first lock before they were assigned. DisconnectCore cannot reach those
                    // locally created objects, so they are disposed here.
                    var ownsThisConnection = ReferenceEquals(_musicCastClient, musicCastClient);
                    var ownsThisCancellation = ReferenceEquals(_connectionCts, connectionCts);
                    InvalidateAndDisconnect();

                    if (!ownsThisConnection)
                        musicCastClient?.Dispose();
                    if (!ownsThisCancellation)
                        connectionCts?.Dispose();

                    // A cancellation ends in NotConnected with no error attached.
                    ChangeStatus(AudioComponentStatus.NotConnected, isCancellationException ? null : ex);
                }
            }

            // Reporting happens after the lock is released.
            if (shouldHandleError && !isCancellationException)
            {
                _failures.Report("connecting", ex, LogLevel.Error,
                    "Failed to connect to MusicCast device {Id} at {Host}.", Id, Hostname);
            }
        }
    }

    /// <summary>
    /// Requests the "favorite-devices" settings page scoped to this device by
    /// executing <see cref="ShowSettingsCommand"/>.
    /// </summary>
    public Task ShowSettings() =>
        _commandService.ExecuteCommand(new ShowSettingsCommand("favorite-devices", Id));

    /// <summary>
    /// All three must match: the generation, the client instance and the cancellation source.
    /// </summary>
    private bool IsCurrentConnection(
        long connectionGeneration,
        MusicCast musicCastClient,
        CancellationTokenSource connectionCts) =>
        connectionGeneration == _connectionGeneration &&
        ReferenceEquals(_musicCastClient, musicCastClient) &&
        ReferenceEquals(_connectionCts, connectionCts);

    private static bool SupportsZoneFunction(
        FeaturesResponse? features,
        string zoneId,
        string function)
    {
        // The zone id and function name are matched case-insensitively. Null features, zones or
        // function lists yield false.
        var zone = features?.Zone?.FirstOrDefault(
            zone => string.Equals(zone.Id, zoneId, StringComparison.OrdinalIgnoreCase));
        return zone?.FuncList?.Contains(function, StringComparer.OrdinalIgnoreCase) == true;
    }

    private void InvalidateAndDisconnect()
    {
        // The generation is bumped before disconnecting so that any pending continuation treats
        // itself as stale.
        _connectionGeneration++;
        DisconnectCore();
    }

    // Calls the lifecycle interface, not capability classes, keeping new
    // capabilities responsible for cleaning up their own state.
    private void DisconnectCore()
    {
        foreach (var capability in Capabilities.OfType<IMusicCastAudioComponentCapability>())
            capability.Disconnect();

        // Cancelling before disposing lets operations awaiting the linked token observe
        // cancellation.
        _connectionCts?.Cancel();
        _connectionCts?.Dispose();
        _connectionCts = null;

        if (_musicCastClient is not null)
        {
            _musicCastClient.Dispose();
            _musicCastClient = null;
        }
    }

    private void SetPowerCapabilityEnabled(bool enabled)
    {
        Capabilities.OfType<MusicCastPowerControlCapability>().Single()
            .SetCapabilityEnabled(enabled);
    }

    /// <summary>
    /// Every call in this file holds _connectionLock, so Notify runs while the lock is held.
    /// </summary>
    internal void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
    {
        var oldStatus = Status;
        Status = newStatus;

        AudioComponentStatusChangedNotification notif = new(this, oldStatus, newStatus, error);
        _notificationService.Notify(notif);
    }

    // Only called when receiver shuts down or when connection is lost.
    //
    // It's critical that Dispose kills all running threads, http requests, and pending promises in a non-blocking manner.
    // This path is synchronous, so it does not await async cancellation. Prefer passing CancellationTokens to asynchronous methods.
    public void Dispose()
    {
        // Dispose can be called more than once. Each call bumps the generation again and sends
        // another NotConnected notification.
        lock (_connectionLock)
        {
            InvalidateAndDisconnect();
            ChangeStatus(AudioComponentStatus.NotConnected);
        }
    }
}
