/*
 * Exposes amplifier power control for a HEOS audio component through its Denon AVR control
 * session. Before any query or command, EnsureAvrControlAvailableAsync runs at most one probe at a
 * time, which sends a power query. A known answer sets IsAvrControlAvailable, while an Unknown
 * answer blocks new probes for five seconds. Queries, commands and the probe capture the session
 * client with its generation and drop their result if that session was replaced meanwhile.
 * Confirmed states from queries, commands and AvrStateChanged events all pass through a cached
 * state, so a notification goes out only when the state changes. Connect subscribes to events and
 * starts a probe; Disconnect cancels the probe and clears the cached availability and state.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosClient.Avr;
using Microsoft.Extensions.Logging;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

public class HeosPowerControlCapability(HeosAudioComponent heosAudioComponent, INotificationService notificationService) : IPowerControlCapability, IHeosAudioComponentCapability
{
    private static readonly TimeSpan ProbeRetryDelay = TimeSpan.FromSeconds(5);

    private readonly HeosAudioComponent heosAudioComponent = heosAudioComponent;
    private readonly INotificationService notificationService = notificationService;
    /// <summary>
    /// Last published state, compared under _stateLock so a notification is sent only on change;
    /// reset to Unknown on disconnect or invalidation so the next known state is published again.
    /// </summary>
    private PowerState _cachedPowerState = PowerState.Unknown;
    private readonly object _probeLock = new();
    private readonly object _stateLock = new();
    /// <summary>
    /// Serializes TogglePower so two concurrent toggles cannot read the same state and both send
    /// the same command.
    /// </summary>
    private readonly SemaphoreSlim _toggleGate = new(1, 1);
    private CancellationTokenSource? _probeCts;
    private Task<bool>? _probeTask;
    /// <summary>
    /// Earliest time a new probe may start after a probe answered Unknown; MinValue means no wait.
    /// </summary>
    private DateTimeOffset _retryProbeAfterUtc = DateTimeOffset.MinValue;

    public bool IsAvrControlAvailable { get; private set; }

    public string AudioComponentId => heosAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public async Task<PowerState> GetPowerState()
    {
        if (!IsAvrControlAvailable &&
            !await EnsureAvrControlAvailableAsync().ConfigureAwait(false))
        {
            return PowerState.Unknown;
        }

        // The generation lets the code notice after the await that the session was replaced, for
        // example by a reconnect, and discard the stale answer.
        if (!heosAudioComponent.TryGetAvrControlSession(
                out DenonAvrControlClient? avrClient,
                out long generation))
        {
            return PowerState.Unknown;
        }

        DenonPowerState denonState = await avrClient.QueryPowerStateAsync().ConfigureAwait(false);
        PowerState state = Map(denonState);
        if (!heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation))
        {
            return PowerState.Unknown;
        }

        // An Unknown reply is returned but not cached, so a failed query does not overwrite the
        // last known state.
        if (state != PowerState.Unknown)
        {
            await PublishPowerStateIfChangedAsync(state).ConfigureAwait(false);
        }
        return state;
    }

    public Task<OperationResult> PowerOn() => SetPower(true);

    public Task<OperationResult> Standby() => SetPower(false);

    public async Task<OperationResult> TogglePower()
    {
        await _toggleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // On leads to Standby; Standby or Unknown both lead to PowerOn.
            PowerState state = await GetPowerState().ConfigureAwait(false);
            return state == PowerState.On
                ? await Standby().ConfigureAwait(false)
                : await PowerOn().ConfigureAwait(false);
        }
        finally
        {
            _toggleGate.Release();
        }
    }

    private async Task<OperationResult> SetPower(bool on)
    {
        if (!IsAvrControlAvailable &&
            !await EnsureAvrControlAvailableAsync().ConfigureAwait(false))
        {
            return OperationResult.Failure("The AVR control connection is unavailable.");
        }

        if (!heosAudioComponent.TryGetAvrControlSession(
                out DenonAvrControlClient? client,
                out long generation))
        {
            return OperationResult.Failure("The AVR control connection is unavailable.");
        }

        bool confirmed = on
            ? await client.PowerOnAsync().ConfigureAwait(false)
            : await client.StandbyAsync().ConfigureAwait(false);
        // A reply from a replaced session counts as unconfirmed even if the receiver acknowledged
        // it.
        if (!heosAudioComponent.IsCurrentAvrControlSession(client, generation) || !confirmed)
        {
            heosAudioComponent.Logger.LogWarning(
                "Denon/Marantz IP control did not confirm requested power state for {ComponentId} at {Hostname}: requestedState={RequestedState}",
                heosAudioComponent.Id,
                heosAudioComponent.Hostname,
                on ? PowerState.On : PowerState.Standby);
            return OperationResult.Failure("The receiver did not confirm the requested power state.");
        }

        // Publishes the requested state right away. A later AvrStateChanged event that reports the
        // same state is then deduplicated by the cache.
        await PublishPowerStateIfChangedAsync(on ? PowerState.On : PowerState.Standby).ConfigureAwait(false);
        return OperationResult.Success();
    }

    public void Connect()
    {
        // Removing before adding keeps repeated Connect calls from subscribing the handler twice.
        heosAudioComponent.AvrStateChanged -= OnAvrStateChanged;
        heosAudioComponent.AvrStateChanged += OnAvrStateChanged;
        // Not awaited; callers read the outcome later through IsAvrControlAvailable or by awaiting
        // this method again.
        _ = EnsureAvrControlAvailableAsync();
    }

    internal Task<bool> EnsureAvrControlAvailableAsync()
    {
        if (!heosAudioComponent.IsAvrControlLifecycleActive)
        {
            return Task.FromResult(false);
        }

        // The lock makes check-and-start atomic, so concurrent callers share one in-flight probe
        // instead of starting several.
        lock (_probeLock)
        {
            if (IsAvrControlAvailable)
            {
                return Task.FromResult(true);
            }
            if (_probeTask is not null && !_probeTask.IsCompleted)
            {
                return _probeTask;
            }
            // A probe that fails at time t sets the limit to t plus 5 seconds, so calls before
            // then return false at once without contacting the receiver.
            if (DateTimeOffset.UtcNow < _retryProbeAfterUtc)
            {
                return Task.FromResult(false);
            }
            if (!heosAudioComponent.TryGetAvrControlSession(
                    out DenonAvrControlClient? client,
                    out long generation))
            {
                return Task.FromResult(false);
            }

            // The old probe has already completed at this point, so its token source is disposed
            // without being cancelled.
            _probeCts?.Dispose();
            _probeCts = null;
            _probeTask = null;
            _probeCts = new CancellationTokenSource();
            _probeTask = ProbeAsync(client, generation, _probeCts.Token);
            return _probeTask;
        }
    }

    private async Task<bool> ProbeAsync(
        DenonAvrControlClient avrClient,
        long generation,
        CancellationToken cancellationToken)
    {
        heosAudioComponent.Logger.LogDebug(
            "Probing Denon/Marantz power control for {ComponentId} at {Hostname}:23 with PW?",
            heosAudioComponent.Id,
            heosAudioComponent.Hostname);
        DenonPowerState power = await avrClient.QueryPowerStateAsync(cancellationToken).ConfigureAwait(false);
        // A probe cancelled by Disconnect or overtaken by a new session returns false and leaves
        // availability and the retry time untouched.
        if (cancellationToken.IsCancellationRequested ||
            !heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation))
        {
            return false;
        }
        if (power == DenonPowerState.Unknown)
        {
            lock (_probeLock)
            {
                _retryProbeAfterUtc = DateTimeOffset.UtcNow + ProbeRetryDelay;
            }
            heosAudioComponent.Logger.LogDebug(
                "Denon/Marantz power control probe failed for {ComponentId} at {Hostname}:23; a later request may retry the probe",
                heosAudioComponent.Id,
                heosAudioComponent.Hostname);
            return false;
        }

        // Once true, EnsureAvrControlAvailableAsync returns true without probing until Disconnect
        // clears it.
        IsAvrControlAvailable = true;
        lock (_probeLock)
        {
            _retryProbeAfterUtc = DateTimeOffset.MinValue;
        }
        heosAudioComponent.Logger.LogInformation(
            "Denon/Marantz power control available for {ComponentId} at {Hostname}:23; reportedState={PowerState}",
            heosAudioComponent.Id,
            heosAudioComponent.Hostname,
            power);
        // Publishing the probed state gives subscribers the receiver's initial power state.
        await PublishPowerStateIfChangedAsync(Map(power)).ConfigureAwait(false);
        return true;
    }

    public void Disconnect()
    {
        heosAudioComponent.AvrStateChanged -= OnAvrStateChanged;
        lock (_probeLock)
        {
            // Cancelling signals the running probe's query, after which the probe returns false.
            _probeCts?.Cancel();
            _probeCts?.Dispose();
            _probeCts = null;
            _probeTask = null;
            _retryProbeAfterUtc = DateTimeOffset.MinValue;
        }

        IsAvrControlAvailable = false;
        lock (_stateLock)
        {
            _cachedPowerState = PowerState.Unknown;
        }
    }

    private void OnAvrStateChanged(object? sender, DenonAvrStateChangedEventArgs args)
    {
        // Events from a client other than the current session, or arriving before a probe has
        // succeeded, are ignored.
        if (!IsAvrControlAvailable || !heosAudioComponent.IsCurrentAvrControlClient(sender))
        {
            return;
        }
        if (!args.ChangedFields.HasFlag(DenonAvrStateFields.PowerState))
        {
            return;
        }
        // Invalidation clears the cache without notifying, so the next known state is published
        // even if it equals the old one.
        if (args.IsInvalidation)
        {
            lock (_stateLock)
            {
                _cachedPowerState = PowerState.Unknown;
            }
            return;
        }

        PowerState powerState = Map(args.PowerState);
        if (powerState != PowerState.Unknown)
        {
            // Not awaited because the event handler is synchronous; the cache still deduplicates
            // the notification.
            _ = PublishPowerStateIfChangedAsync(powerState);
        }
    }

    private async Task PublishPowerStateIfChangedAsync(PowerState state)
    {
        bool changed;
        lock (_stateLock)
        {
            // Compare and assign happen under one lock, so two concurrent publishers of the same
            // state send a single notification; Notify is awaited outside the lock.
            changed = _cachedPowerState != state;
            _cachedPowerState = state;
        }

        if (changed)
        {
            await notificationService.Notify(
                new PowerStateChangedNotification(heosAudioComponent, state)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every DenonPowerState other than On and Standby maps to Unknown.
    /// </summary>
    private static PowerState Map(DenonPowerState state) => state switch
    {
        DenonPowerState.On => PowerState.On,
        DenonPowerState.Standby => PowerState.Standby,
        _ => PowerState.Unknown
    };
}
