/*
 * Represents one networked HEOS device: it connects a HEOS client, resolves the device's player
 * id, connects a fixed set of capabilities, and hands out a Denon AVR control client that is
 * created lazily for the current hostname. StartConnecting runs a staged initialization and
 * records the stage name, so any failure is logged with the step that failed. Both cancellation
 * and failure go through Disconnect and end in a NotConnected status notification. AVR client
 * access is guarded by one lock, an active flag and a generation counter, so capabilities can
 * check whether a client and generation they obtained still belong to the current connection.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosClient;
using ValsaNia.HeosClient.Avr;
using ValsaNia.HeosClient.Connection;
using ValsaNia.HeosClient.Models;
using ValsaNia.HeosPlugin.Features.HeosSupport.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// Capabilities receive this instance and use HeosClient, PlayerId and the AVR members while
/// connected; status changes are published through the notification service.
/// </summary>
public class HeosAudioComponent : INetworkedAudioComponent, IDisposable
{
    /// <summary>
    /// Created in StartConnecting and cleared by Disconnect; HeosClient below uses the
    /// null-forgiving operator, so it is only meaningful while a connection exists.
    /// </summary>
    private Heos? _heosClient;
    private DenonAvrControlClient? _avrControlClient;
    private string? _avrControlClientHostname;
    /// <summary>
    /// Non-null while one thread disposes a stale client after a hostname change; other callers of
    /// AvrControlClient wait on its task instead of creating a client at the same time.
    /// </summary>
    private TaskCompletionSource? _avrControlClientSwapCompletion;
    private readonly object _avrControlClientLock = new();
    /// <summary>
    /// Set by BeginAvrControlLifecycle and cleared by Disconnect; while false, no AVR client is
    /// handed out and no AVR events are forwarded.
    /// </summary>
    private bool _avrControlLifecycleActive;
    /// <summary>
    /// Incremented on both Begin and Disconnect, so a generation captured during one connection
    /// never matches a later one.
    /// </summary>
    private long _avrControlLifecycleGeneration;
    private long _playerId;
    private CancellationTokenSource? _connectionCts;
    private readonly INotificationService _notificationService;
    private readonly ICommandService? _commandService;
    private readonly HeosAccountService? _accountService;
    private readonly HeosInitializationFailureLogger _initializationFailureLogger;
    private readonly ICapability[] _allCapabilities;

    internal HeosClient.Heos HeosClient => _heosClient!;

    internal long PlayerId => _playerId;

    internal event EventHandler<DenonAvrStateChangedEventArgs>? AvrStateChanged;

    /// <summary>
    /// Returns the client for the current Hostname, creating it on first use. Throws
    /// InvalidOperationException when the lifecycle is inactive. If Hostname changed, e.g. from "a"
    /// to "b", the first caller detaches the "a" client, publishes a swap completion, disposes the
    /// client outside the lock, clears the completion, and loops; the next pass creates a client
    /// for "b". Concurrent callers block on the swap task and then retry.
    /// </summary>
    internal DenonAvrControlClient AvrControlClient
    {
        get
        {
            while (true)
            {
                DenonAvrControlClient? staleClient = null;
                Task? swapTask = null;
                TaskCompletionSource? ownedSwapCompletion = null;
                lock (_avrControlClientLock)
                {
                    if (!_avrControlLifecycleActive)
                        throw new InvalidOperationException($"AVR control is not active for component '{Id}'.");

                    if (_avrControlClientSwapCompletion is not null)
                    {
                        swapTask = _avrControlClientSwapCompletion.Task;
                    }
                    else if (_avrControlClient is not null &&
                             !string.Equals(_avrControlClientHostname, Hostname, StringComparison.OrdinalIgnoreCase))
                    {
                        staleClient = _avrControlClient;
                        staleClient.StateChanged -= OnAvrClientStateChanged;
                        _avrControlClient = null;
                        _avrControlClientHostname = null;
                        // Continuations on this task do not run inline inside TrySetResult, which
                        // is called while the lock is held.
                        ownedSwapCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        _avrControlClientSwapCompletion = ownedSwapCompletion;
                    }
                    else
                    {
                        if (_avrControlClient is null)
                        {
                            _avrControlClient = new DenonAvrControlClient(Hostname, logger: Logger);
                            _avrControlClientHostname = Hostname;
                            _avrControlClient.StateChanged += OnAvrClientStateChanged;
                        }

                        return _avrControlClient;
                    }
                }

                if (swapTask is not null)
                {
                    swapTask.GetAwaiter().GetResult();
                    continue;
                }

                try
                {
                    // Disposal happens outside the lock, so a slow dispose does not hold up other
                    // members that take the lock.
                    staleClient!.Dispose();
                }
                finally
                {
                    // The finally block also runs if Dispose throws, so waiting callers are
                    // released in either case; only the completion this thread published is
                    // cleared and completed.
                    var state = _avrControlClientLock;
                    lock (state)
                    {
                        if (ReferenceEquals(_avrControlClientSwapCompletion, ownedSwapCompletion))
                        {
                            _avrControlClientSwapCompletion = null;
                            ownedSwapCompletion!.TrySetResult();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the current client without creating one; it is null before first use and after a
    /// disconnect or a hostname swap.
    /// </summary>
    internal DenonAvrControlClient? ExistingAvrControlClient
    {
        get
        {
            lock (_avrControlClientLock)
                return _avrControlClient;
        }
    }

    internal bool IsAvrControlLifecycleActive
    {
        get
        {
            lock (_avrControlClientLock)
                return _avrControlLifecycleActive;
        }
    }

    /// <summary>
    /// Gets a client paired with its lifecycle generation, for later checks with
    /// IsCurrentAvrControlSession. AvrControlClient is called outside the lock because it takes the
    /// lock itself and may block on a swap. The final re-check returns false if a Disconnect or
    /// swap replaced the client in the meantime.
    /// </summary>
    internal bool TryGetAvrControlSession(out DenonAvrControlClient client, out long generation)
    {
        var state = _avrControlClientLock;
        lock (state)
        {
            if (!_avrControlLifecycleActive)
            {
                client = null!;
                generation = 0;
                return false;
            }
        }

        try
        {
            client = AvrControlClient;
        }
        catch (InvalidOperationException)
        {
            client = null!;
            generation = 0;
            return false;
        }

        lock (state)
        {
            if (_avrControlLifecycleActive && ReferenceEquals(client, _avrControlClient))
            {
                generation = _avrControlLifecycleGeneration;
                return true;
            }

            client = null!;
            generation = 0;
            return false;
        }
    }

    /// <summary>
    /// For example, a session taken at generation 3 fails this check after Disconnect raises the
    /// generation to 4, even if the same client object were compared.
    /// </summary>
    internal bool IsCurrentAvrControlSession(DenonAvrControlClient client, long generation)
    {
        lock (_avrControlClientLock)
        {
            return _avrControlLifecycleActive &&
                   _avrControlLifecycleGeneration == generation &&
                   ReferenceEquals(_avrControlClient, client);
        }
    }

    /// <summary>
    /// Lets event handlers ignore events raised by clients that were swapped out or disconnected.
    /// </summary>
    internal bool IsCurrentAvrControlClient(object? sender)
    {
        lock (_avrControlClientLock)
            return _avrControlLifecycleActive && ReferenceEquals(sender, _avrControlClient);
    }

    /// <summary>
    /// Single() relies on the constructor adding exactly one HeosPowerControlCapability.
    /// </summary>
    internal bool IsAvrControlAvailable =>
        _allCapabilities.OfType<HeosPowerControlCapability>().Single().IsAvrControlAvailable;

    internal Task<bool> EnsureAvrControlAvailableAsync()
    {
        return _allCapabilities.OfType<HeosPowerControlCapability>()
            .Single()
            .EnsureAvrControlAvailableAsync();
    }

    /// <summary>
    /// True for Marantz-branded devices or models whose name contains the listed substrings, or
    /// when the power capability already reports AVR control as available.
    /// </summary>
    internal bool ShouldAttemptAvrControl =>
        Brand.Equals("Marantz", StringComparison.OrdinalIgnoreCase) ||
        Model.Contains("AVR", StringComparison.OrdinalIgnoreCase) ||
        Model.Contains("AVC", StringComparison.OrdinalIgnoreCase) ||
        Model.Contains("AV8805", StringComparison.OrdinalIgnoreCase) ||
        IsAvrControlAvailable;

    public string Id { get; }

    public string Brand { get; }

    public string Model { get; }

    /// <summary>
    /// Settable at runtime; the next AvrControlClient access compares it with the client's hostname
    /// and swaps clients on a mismatch. The HEOS client uses the value read in StartConnecting.
    /// </summary>
    public string Hostname { get; set; }

    public AudioComponentStatus Status { get; private set; }

    /// <summary>
    /// Hides the power-control capability unless AVR control is to be attempted or is available;
    /// all other capabilities are always listed.
    /// </summary>
    public ICapability[] Capabilities =>
        _allCapabilities
            .Where(c => c is not HeosPowerControlCapability || ShouldAttemptAvrControl ||
                        ((HeosPowerControlCapability)c).IsAvrControlAvailable)
            .ToArray();

    public bool HasSettings => true;

    internal ILogger Logger { get; }

    internal HeosAudioComponent(
        string id,
        string brand,
        string model,
        string hostname,
        INotificationService notificationService,
        ICommandService? commandService,
        HeosAccountService? accountService,
        ILogger<HeosAudioComponent> logger,
        IAudioComponentManager audioComponentManager,
        IValsaNiaStreamPlaybackRegistry? streamPlaybackRegistry = null)
    {
        Id = id;
        Brand = brand;
        Model = model;
        Hostname = hostname;

        Logger = logger;
        _initializationFailureLogger = new HeosInitializationFailureLogger(id, model, logger);

        Status = AudioComponentStatus.NotConnected;

        // Capabilities are connected and disconnected in this array order. The two preset
        // instances differ only by ComponentType.
        _allCapabilities =
        [
            new HeosVolumeControlCapability(this, notificationService),
            new HeosSoundControlCapability(this, notificationService),
            new HeosDeviceSettingsCapability(this),
            new HeosPowerControlCapability(this, notificationService),
            new HeosInputSelectionCapability(this, notificationService),
            new HeosNowPlayingUpdatesCapability(this, notificationService, streamPlaybackRegistry),
            new HeosPlaybackControlCapability(this, streamPlaybackRegistry),
            new HeosPresetCapability(this) { ComponentType = AudioComponentType.MusicPlayer },
            new HeosPresetCapability(this) { ComponentType = AudioComponentType.Amplifier },
            new HeosQueueCapability(this, notificationService, streamPlaybackRegistry),
            new HeosSearchCapability(this),
            new HeosBrowseCapability(this),
            new HeosLocalFilePlaybackCapability(this),
            new HeosDeviceLinkCapability(this, audioComponentManager)
        ];

        _notificationService = notificationService;
        _commandService = commandService;
        _accountService = accountService;
    }

    /// <summary>
    /// Returns at once if a connection attempt is already in progress; otherwise it marks the
    /// component Connecting and runs each stage in turn.
    /// </summary>
    public async Task StartConnecting(CancellationToken token)
    {
        if (Status == AudioComponentStatus.Connecting)
            return;

        ChangeStatus(AudioComponentStatus.Connecting);
        var connectionStartedAt = Stopwatch.GetTimestamp();
        var initializationStage = "connecting";

        try
        {
            // Linked to the caller's token so Disconnect can cancel in-flight operations without
            // affecting the caller.
            _connectionCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var heosConnectionOptions = new HeosConnectionOptions();

            _heosClient = new Heos(Hostname, heosConnectionOptions, Logger);
            _heosClient.ConnectionStateChanged += HeosClientOnConnectionStateChanged;

            await _heosClient.ConnectAsync(_connectionCts.Token)
                .ConfigureAwait(false);

            // A cancellation that arrives during ConnectAsync without making it throw is caught
            // here.
            if (token.IsCancellationRequested)
            {
                Disconnect();
                ChangeStatus(AudioComponentStatus.NotConnected);
                return;
            }

            // Change events are turned off while initialization runs and turned back on only after
            // capabilities are connected and probed.
            initializationStage = "disabling change events";
            if (!await _heosClient.RegisterForChangeEventsAsync(false, _connectionCts.Token).ConfigureAwait(false))
                throw new HeosCommandException("system/register_for_change_events",
                    "The HEOS device rejected event initialization.");

            initializationStage = "signing in";
            // Sign-in errors are swallowed inside TrySignInAsync, so a failed sign-in does not
            // stop initialization.
            await TrySignInAsync(_connectionCts.Token).ConfigureAwait(false);

            initializationStage = "resolving player";
            var player = await HeosPlayerResolver.ResolveAsync(
                    _heosClient.GetPlayersAsync,
                    Hostname,
                    Model,
                    _connectionCts.Token)
                .ConfigureAwait(false);
            _playerId = player.PlayerId;
            Logger.LogInformation(
                "Resolved HEOS component {ComponentId} at {Hostname} to player {PlayerName} ({PlayerModel}, {PlayerIpAddress}, pid={PlayerId})",
                Id, Hostname, player.Name, player.Model, player.IpAddress, player.PlayerId);

            initializationStage = "connecting capabilities";
            // The AVR lifecycle starts before capabilities connect, so they can obtain AVR clients
            // in Connect.
            BeginAvrControlLifecycle();

            foreach (var capability in _allCapabilities.OfType<IHeosAudioComponentCapability>())
                capability.Connect();

            if (ShouldAttemptAvrControl)
            {
                initializationStage = "probing AVR controls";
                await EnsureAvrControlAvailableAsync().ConfigureAwait(false);
                // Called only for AVR-like devices, after the power capability's probe.
                await _allCapabilities.OfType<HeosVolumeControlCapability>().Single()
                    .EnsureAvrVolumeControlAvailableAsync().ConfigureAwait(false);
            }

            initializationStage = "enabling change events";
            if (!await _heosClient.RegisterForChangeEventsAsync(true, _connectionCts.Token).ConfigureAwait(false))
                throw new HeosCommandException("system/register_for_change_events",
                    "The HEOS device rejected change-event registration.");

            initializationStage = "publishing connected status";
            // The connection-state handler only reacts once the status is Connected, so a drop
            // during initialization is detected here instead.
            token.ThrowIfCancellationRequested();
            if (_heosClient?.ConnectionState != HeosConnectionState.Connected)
                throw new AudioComponentConnectionLostException(
                    "Device disconnected during initialization.");

            _initializationFailureLogger.ConnectionSucceeded();
            ChangeStatus(AudioComponentStatus.Connected);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Logger.LogDebug(
                "Cancelled HEOS initialization for component {ComponentId} at {Hostname} during {InitializationStage}",
                Id, Hostname, initializationStage);
            Disconnect();
            ChangeStatus(AudioComponentStatus.NotConnected);
        }
        catch (Exception e)
        {
            _initializationFailureLogger.LogFailure(
                Hostname,
                initializationStage,
                Stopwatch.GetElapsedTime(connectionStartedAt),
                e);
            Disconnect();
            ChangeStatus(AudioComponentStatus.NotConnected, e);
        }
    }

    /// <summary>
    /// Disconnects only after the Connected status was published; e.Error is passed on as the
    /// error, or a connection-lost exception if it is absent.
    /// </summary>
    private void HeosClientOnConnectionStateChanged(object? sender, HeasConnectionStateChangeEventArgs e)
    {
        // Ignore state changes from clients that were replaced by a reconnection.
        if (!ReferenceEquals(sender, _heosClient))
            return;

        if (Status == AudioComponentStatus.Connected && e.State == HeosConnectionState.Disconnected)
        {
            Disconnect();
            ChangeStatus(AudioComponentStatus.NotConnected,
                e.Error ?? new AudioComponentConnectionLostException("Device is no longer reachable."));
        }
    }

    public Task ShowSettings()
    {
        var command = new ShowSettingsCommand("favorite-devices", Id);
        return _commandService!.ExecuteCommand(command);
    }

    /// <summary>
    /// Skips sign-in when no credentials are stored or the username is null or empty; any exception
    /// is ignored.
    /// </summary>
    private async Task TrySignInAsync(CancellationToken cancellationToken)
    {
        try
        {
            var credentials = _accountService!.GetCredentials();
            if (credentials is null || string.IsNullOrEmpty(credentials.Username))
                return;
            await _heosClient!.SignInAsync(credentials.Username, credentials.Password, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore sign-in failures
        }
    }

    /// <summary>
    /// Returns false when there is no HEOS client or the call throws; otherwise it returns the
    /// client's result.
    /// </summary>
    internal async Task<bool> SignInAsync(string username, string password, CancellationToken cancellationToken)
    {
        if (_heosClient is null) return false;
        try
        {
            return await _heosClient.SignInAsync(username, password, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Ignore sign-in failures
            return false;
        }
    }

    internal async Task SignOutAsync(CancellationToken cancellationToken)
    {
        if (_heosClient is null) return;
        try
        {
            await _heosClient.SignOutAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Ignore sign-out failures
        }
    }

    /// <summary>
    /// Teardown order: under the lock, deactivate the lifecycle, bump the generation, detach the
    /// AVR client and capture any pending swap; then detach and clear the HEOS client, cancel
    /// pending work, disconnect capabilities, and dispose everything last. Repeated calls find null
    /// fields and skip those steps.
    /// </summary>
    private void Disconnect()
    {
        DenonAvrControlClient? avrClient;
        Task? avrClientSwapTask;

        lock (_avrControlClientLock)
        {
            _avrControlLifecycleActive = false;
            // Invalidates every session handed out by TryGetAvrControlSession.
            _avrControlLifecycleGeneration++;
            avrClient = _avrControlClient;
            if (avrClient is not null)
            {
                avrClient.StateChanged -= OnAvrClientStateChanged;
            }

            _avrControlClient = null;
            _avrControlClientHostname = null;
            avrClientSwapTask = _avrControlClientSwapCompletion?.Task;
        }

        var heosClient = _heosClient;
        _heosClient = null;

        // Unsubscribing first keeps the disposed client's disconnect event from reaching the
        // handler.
        if (heosClient is not null)
            heosClient.ConnectionStateChanged -= HeosClientOnConnectionStateChanged;

        var connectionCts = _connectionCts;
        _connectionCts = null;
        connectionCts?.Cancel();

        foreach (var capability in _allCapabilities.OfType<IHeosAudioComponentCapability>())
        {
            capability.Disconnect();
        }

        avrClient?.Dispose();
        // Blocks until an in-progress swap in AvrControlClient has finished disposing its stale
        // client.
        avrClientSwapTask?.GetAwaiter().GetResult();
        connectionCts?.Dispose();
        heosClient?.DisposeAsync();
    }

    /// <summary>
    /// Raises the generation too, so sessions from an earlier connection stay invalid after
    /// reconnecting.
    /// </summary>
    internal void BeginAvrControlLifecycle()
    {
        lock (_avrControlClientLock)
        {
            _avrControlLifecycleGeneration++;
            _avrControlLifecycleActive = true;
        }
    }

    /// <summary>
    /// The handler is read under the lock but invoked outside it, so subscriber code does not run
    /// while the lock is held.
    /// </summary>
    private void OnAvrClientStateChanged(object? sender, DenonAvrStateChangedEventArgs args)
    {
        EventHandler<DenonAvrStateChangedEventArgs>? handler;
        lock (_avrControlClientLock)
        {
            if (!_avrControlLifecycleActive || !ReferenceEquals(sender, _avrControlClient))
                return;
            handler = AvrStateChanged;
        }

        handler?.Invoke(sender, args);
    }

    /// <summary>
    /// Publishes a notification on every call, even when the status is unchanged, as when Dispose
    /// follows an earlier Disconnect.
    /// </summary>
    internal void ChangeStatus(AudioComponentStatus newStatus, Exception? error = null)
    {
        var previousStatus = Status;
        Status = newStatus;

        var notification = new AudioComponentStatusChangedNotification(this, previousStatus, newStatus, error);
        _notificationService.Notify(notification);
    }

    /// <summary>
    /// Tears down the connection and publishes NotConnected, even if the component was never
    /// connected.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        ChangeStatus(AudioComponentStatus.NotConnected);
    }
}
