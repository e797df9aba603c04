/*
 * Controls volume and mute for a HEOS player along one of two paths. If a probe shows that the
 * linked receiver answers master-volume queries over its AVR control session, reads and writes go
 * through that session in decibels. Otherwise they go through the HEOS client as 0–100
 * percentages. Connect wires HEOS volume events and receiver state changes into shared caches, and
 * Disconnect cancels any probe and clears those caches. Cached state sits under one lock, and a
 * revision counter lets a pending write detect that an event or read replaced the cached level
 * while it ran.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosClient.Connection;
using ValsaNia.HeosClient.Events;
using ValsaNia.HeosClient.Avr;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

public class HeosVolumeControlCapability : IVolumeControlCapability, IHeosAudioComponentCapability
{
    public HeosVolumeControlCapability(HeosAudioComponent heosAudioComponent, INotificationService notificationService)
    {
        _heosAudioComponent = heosAudioComponent;
        _notificationService = notificationService;
        // _avrProbeLock guards the probe task, its token source and the retry time. _avrStateLock
        // guards every cached volume and mute value. _muteGate allows one ToggleMute at a time, so
        // two overlapping toggles cannot read the same state and both flip it the same way.
        _avrProbeLock = new object();
        _avrStateLock = new object();
        _muteGate = new SemaphoreSlim(1, 1);
        // MinValue means no back-off is pending, so the first probe may start at once.
        _retryAvrProbeAfterUtc = DateTimeOffset.MinValue;
    }

    private readonly HeosAudioComponent _heosAudioComponent;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// The last known HEOS level in percent, or the AVR decibel level converted to percent. Null
    /// means unknown, and the HEOS branch of AdjustVolumeDb then returns null.
    /// </summary>
    private int? _cachedPercentage;
    /// <summary>
    /// A null value in either AVR cache means no authoritative value is held, so the next reported
    /// value always counts as a change in PublishAvrStateIfChangedAsync.
    /// </summary>
    private double? _cachedAvrDecibel;
    private bool _cachedIsMuted;
    private bool? _cachedAvrIsMuted;
    /// <summary>
    /// Incremented on every write to the cached HEOS state. AdjustVolumeDb takes a snapshot of it
    /// and commits its own new level only if the snapshot still matches.
    /// </summary>
    private long _heosStateRevision;
    private IDisposable? _volumeChangedSubscription;
    private static readonly TimeSpan AvrProbeRetryDelay = TimeSpan.FromSeconds(5);
    private readonly object _avrProbeLock;
    private readonly object _avrStateLock;
    private readonly SemaphoreSlim _muteGate;
    private CancellationTokenSource? _avrProbeCts;
    /// <summary>
    /// Kept so that concurrent callers of EnsureAvrVolumeControlAvailableAsync all await one
    /// in-flight probe instead of each starting their own.
    /// </summary>
    private Task<bool>? _avrProbeTask;
    private DateTimeOffset _retryAvrProbeAfterUtc;

    /// <summary>
    /// Set to true only by a successful probe and cleared by Disconnect. It is written outside the
    /// locks.
    /// </summary>
    internal bool IsAvrVolumeControlAvailable { get; private set; }

    public string AudioComponentId => _heosAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public double MinDecibel => -80.0;

    public double MaxDecibel => 0.0;

    /// <summary>
    /// Linear map across the 80 dB range: 0% gives -80 dB, 50% gives -40 dB and 100% gives 0 dB.
    /// </summary>
    private double PercentageToDecibel(int percentage) => (percentage / 100.0 * 80.0) - 80.0;

    /// <summary>
    /// Clamps the value, then rounds it. For example, -30.5 dB gives 61.875, which rounds to 62. An
    /// input of +5 dB clamps to 100.
    /// </summary>
    private int DecibelToPercentage(double decibel)
        => (int)Math.Round(Math.Clamp((decibel + 80.0) / 80.0 * 100.0, 0.0, 100.0));

    /// <summary>
    /// Floors instead of rounding, so a ceiling in percent never lands above the requested
    /// decibels. For example, -20.5 dB gives 74.375, which floors to 74. The tiny addend lifts
    /// values lying within 1e-7 below a whole number up to it, so -20 dB yields 75 and not 74.
    /// </summary>
    internal static int MaximumDecibelToPercentage(double decibel) =>
        (int)Math.Floor(Math.Clamp((decibel + 80.0) / 80.0 * 100.0, 0.0, 100.0) + 0.0000001);

    public Task<double> GetMinimumVolumeStepDb() => Task.FromResult(0.5);

    /// <summary>
    /// Gets the player's current volume in decibels and its mute state.
    /// </summary>
    public async Task<Volume?> GetVolume()
    {
        // Returns null unless a client exists, it reports Connected and the AVR control lifecycle
        // is active.
        if (_heosAudioComponent.HeosClient == null || _heosAudioComponent.HeosClient.ConnectionState != HeosConnectionState.Connected || !_heosAudioComponent.IsAvrControlLifecycleActive)
        {
            return null;
        }

        try
        {
            // Only reads the flag. Unlike AdjustVolumeDb and ToggleMute, a read never starts a
            // probe.
            if (IsAvrVolumeControlAvailable)
            {
                // The generation identifies this session. It is checked again after each await so
                // that a reply from a session replaced meanwhile is dropped.
                if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
                {
                    return null;
                }

                // Uses the client's cached value when one exists and queries the receiver only
                // otherwise.
                var masterVolumeDb = avrClient.CachedMasterVolumeDb ?? await avrClient.QueryMasterVolumeAsync().ConfigureAwait(false);
                if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || !masterVolumeDb.HasValue)
                {
                    return null;
                }

                var muted = avrClient.CachedMuteState ?? await avrClient.QueryMuteStateAsync().ConfigureAwait(false);
                if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || !muted.HasValue)
                {
                    return null;
                }

                // A read also refreshes the AVR caches and notifies listeners if the values differ
                // from what was cached.
                await PublishAvrStateIfChangedAsync(masterVolumeDb, muted).ConfigureAwait(false);

                return new Volume(masterVolumeDb.Value, muted.Value,
                    $"{masterVolumeDb.Value:0.0} dB (AVR master volume)");
            }

            // HEOS branch. Bumping the revision here means that an AdjustVolumeDb absolute write
            // already in progress will not overwrite this fresher level.
            var volumeData = await _heosAudioComponent.HeosClient!.GetVolumeAsync(_heosAudioComponent.PlayerId).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false);
            if (volumeData != null)
            {
                lock (_avrStateLock)
                {
                    _cachedPercentage = volumeData.Level;
                    _cachedIsMuted = volumeData.IsMuted;
                    _heosStateRevision++;
                }

                // For example, a level of 25 is reported as -60 dB with the label "25%".
                return new Volume(
                    PercentageToDecibel(volumeData.Level),
                    volumeData.IsMuted,
                    $"{volumeData.Level}%"
                );
            }
        }
        catch
        {
            // Errors already handled by extension
        }

        // Reached when the HEOS read returned nothing or any step threw.
        return null;
    }

    /// <summary>
    /// Adjusts the player's volume by the specified decibel delta.
    /// </summary>
    public async Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb)
    {
        // Unlike GetVolume, this does not check the connection state.
        if (_heosAudioComponent.HeosClient == null || !_heosAudioComponent.IsAvrControlLifecycleActive)
        {
            return null;
        }

        try
        {
            // This may start a probe, or await one already running, before the branch is chosen.
            if (await EnsureAvrVolumeControlAvailableAsync().ConfigureAwait(false))
            {
                if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
                {
                    return null;
                }

                // The ceiling never exceeds 0 dB. A maximum of -10 passes -10, a maximum of +3
                // passes 0, and null passes 0.
                var masterVolumeDb = await avrClient.AdjustMasterVolumeAsync(deltaDb, Math.Min(maximumVolumeDb ?? MaxDecibel, MaxDecibel)).ConfigureAwait(false);
                if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || !masterVolumeDb.HasValue)
                {
                    _heosAudioComponent.Logger.LogWarning("Denon/Marantz IP control did not confirm requested volume adjustment for {ComponentId} at {Hostname}: deltaDb={DeltaDb}",
                        _heosAudioComponent.Id, _heosAudioComponent.Hostname, deltaDb);
                    return null;
                }

                // Mute is fetched so listeners get a complete state. If it stays unknown, only the
                // decibel cache changes, and no notification goes out until a mute value is
                // cached.
                var muteState = avrClient.CachedMuteState ?? await avrClient.QueryMuteStateAsync().ConfigureAwait(false);
                if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation))
                {
                    return null;
                }

                await PublishAvrStateIfChangedAsync(masterVolumeDb, muteState).ConfigureAwait(false);

                // For example, a confirmed -20 dB is returned as 75.
                return DecibelToPercentage(masterVolumeDb.Value);
            }

            // The HEOS branch needs a cached level from an earlier read or event, or it returns
            // null.
            int currentPercentage;
            long stateRevision;
            lock (_avrStateLock)
            {
                if (!_cachedPercentage.HasValue)
                {
                    return null;
                }

                currentPercentage = _cachedPercentage.Value;
                stateRevision = _heosStateRevision;
            }

            // 100% spans 80 dB, so 1 dB equals 1.25%. For example, -2 dB gives -2.5, which rounds
            // to -3. A delta of 0.4 dB gives 0.5, which rounds to 1. A delta of 0.3 dB gives
            // 0.375, which rounds to 0 and returns the current level without writing.
            var deltaPercent = (int)Math.Round(deltaDb * 1.25, MidpointRounding.AwayFromZero);
            if (deltaPercent == 0)
            {
                return currentPercentage;
            }

            // Steps larger than 10% are written as an absolute level taken from a fresh read, not
            // sent as a relative adjustment.
            var useAbsoluteWrite = Math.Abs(deltaPercent) > 10;
            var ceilingAlreadyObserved = false;
            // With a ceiling and an upward step, the current level is read fresh and the step is
            // capped. For example, current 70 with a maximum of -20 dB (75) turns a step of 8 into
            // 5. If the current level is already 76, the step becomes -1 and 76 is returned
            // without any write.
            if (maximumVolumeDb is { } requestedMaximumVolume && deltaPercent > 0)
            {
                var currentVolume = await _heosAudioComponent.HeosClient!.GetVolumeAsync(_heosAudioComponent.PlayerId).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false);
                if (currentVolume == null)
                {
                    return null;
                }

                lock (_avrStateLock)
                {
                    _cachedPercentage = currentVolume.Level;
                    _cachedIsMuted = currentVolume.IsMuted;
                    _heosStateRevision++;
                    stateRevision = _heosStateRevision;
                    currentPercentage = currentVolume.Level;
                }

                ceilingAlreadyObserved = true;
                var maximumPercentage = MaximumDecibelToPercentage(requestedMaximumVolume);
                deltaPercent = Math.Min(deltaPercent, maximumPercentage - currentVolume.Level);
                if (deltaPercent <= 0)
                {
                    return currentVolume.Level;
                }

                // Any ceiling-limited step is written absolutely, so the target is exact.
                useAbsoluteWrite = true;
            }

            // An absolute write without a ceiling also reads first, so the target is not computed
            // from a stale cache.
            if (useAbsoluteWrite && !ceilingAlreadyObserved)
            {
                var currentVolume = await _heosAudioComponent.HeosClient!.GetVolumeAsync(_heosAudioComponent.PlayerId).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false);
                if (currentVolume == null)
                {
                    return null;
                }

                lock (_avrStateLock)
                {
                    _cachedPercentage = currentVolume.Level;
                    _cachedIsMuted = currentVolume.IsMuted;
                    _heosStateRevision++;
                    stateRevision = _heosStateRevision;
                    currentPercentage = currentVolume.Level;
                }
            }

            // For example, 95 plus 12 clamps to 100. For relative writes this value appears only
            // in the warning log.
            var newPercentage = Math.Clamp(currentPercentage + deltaPercent, 0, 100);
            var success = useAbsoluteWrite
                ? await _heosAudioComponent.HeosClient!.SetVolumeAsync(_heosAudioComponent.PlayerId, newPercentage).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false)
                : await _heosAudioComponent.HeosClient!.AdjustVolumeAsync(_heosAudioComponent.PlayerId, deltaPercent).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false);
            if (!success)
            {
                _heosAudioComponent.Logger.LogWarning("HEOS rejected volume change for {ComponentId} at {Hostname}: pid={PlayerId}, requestedLevel={RequestedLevel}",
                    _heosAudioComponent.Id, _heosAudioComponent.Hostname, _heosAudioComponent.PlayerId, newPercentage);
                return null;
            }

            // A relative write leaves the cache alone. It returns whatever an event may have
            // cached since, or else the level before the write.
            if (!useAbsoluteWrite)
            {
                lock (_avrStateLock)
                {
                    return _cachedPercentage ?? currentPercentage;
                }
            }

            VolumeChangedNotification? notification = null;
            lock (_avrStateLock)
            {
                // A changed revision means an event or read replaced the cache during the write.
                // That newer value stands, and no notification is sent.
                if (_heosStateRevision == stateRevision)
                {
                    _cachedPercentage = newPercentage;
                    _heosStateRevision++;
                    var volume = new Volume(
                        PercentageToDecibel(newPercentage),
                        _cachedIsMuted,
                        $"{newPercentage}%");
                    notification = new VolumeChangedNotification(_heosAudioComponent, volume, _cachedIsMuted);
                }
            }

            if (notification != null)
            {
                // The notification is sent outside the lock.
                await _notificationService.Notify(notification).ConfigureAwait(false);
            }

            lock (_avrStateLock)
            {
                // This may return a value newer than the one written, if an event arrived after
                // the commit.
                return _cachedPercentage ?? newPercentage;
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into null.
            _heosAudioComponent.Logger.LogError(ex, "Failed to adjust volume for HEOS component {ComponentId} at {Hostname}", _heosAudioComponent.Id, _heosAudioComponent.Hostname);
            return null;
        }
    }

    /// <summary>
    /// Toggles the mute state of the player.
    /// </summary>
    public async Task ToggleMute()
    {
        if (_heosAudioComponent.HeosClient == null || !_heosAudioComponent.IsAvrControlLifecycleActive)
        {
            _heosAudioComponent.Logger.LogWarning(
                "Cannot toggle mute for HEOS component {ComponentId} at {Hostname}: the component is not connected",
                _heosAudioComponent.Id,
                _heosAudioComponent.Hostname);
            return;
        }

        // The gate is released in the finally block on every exit path, including early returns.
        await _muteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (await EnsureAvrVolumeControlAvailableAsync().ConfigureAwait(false))
            {
                if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
                {
                    _heosAudioComponent.Logger.LogWarning(
                        "Cannot toggle mute for HEOS component {ComponentId} at {Hostname}: the AVR control session is no longer active",
                        _heosAudioComponent.Id,
                        _heosAudioComponent.Hostname);
                    return;
                }

                // Prefers the client's cached mute and queries only when it holds none.
                var currentMuteState = avrClient.CachedMuteState
                    ?? await avrClient.QueryMuteStateAsync().ConfigureAwait(false);
                if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || !currentMuteState.HasValue)
                {
                    _heosAudioComponent.Logger.LogWarning(
                        "Cannot toggle mute for HEOS component {ComponentId} at {Hostname}: the receiver did not report its current mute state",
                        _heosAudioComponent.Id,
                        _heosAudioComponent.Hostname);
                    return;
                }

                // The toggle is computed from the read state, so an unknown state aborts above
                // instead of guessing.
                var newAvrMuteState = !currentMuteState.Value;
                var commandAccepted = await avrClient.SetMuteStateAsync(newAvrMuteState).ConfigureAwait(false);
                if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || !commandAccepted)
                {
                    _heosAudioComponent.Logger.LogWarning(
                        "Denon/Marantz IP control did not confirm requested mute state for {ComponentId} at {Hostname}: requestedMute={RequestedMute}",
                        _heosAudioComponent.Id,
                        _heosAudioComponent.Hostname,
                        newAvrMuteState);
                    return;
                }

                // Passes the cached master volume, which may be null. In that case only the mute
                // cache changes.
                await PublishAvrStateIfChangedAsync(avrClient.CachedMasterVolumeDb, newAvrMuteState)
                    .ConfigureAwait(false);
                return;
            }

            // The HEOS branch reads the current state fresh instead of trusting the cached mute.
            var current = await _heosAudioComponent.HeosClient!.GetVolumeAsync(_heosAudioComponent.PlayerId).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false);
            if (current == null)
            {
                _heosAudioComponent.Logger.LogWarning(
                    "Cannot toggle mute for HEOS component {ComponentId} at {Hostname}: the HEOS player did not report its current mute state",
                    _heosAudioComponent.Id,
                    _heosAudioComponent.Hostname);
                return;
            }

            var newMuteState = !current.IsMuted;
            if (!await _heosAudioComponent.HeosClient!.SetMuteAsync(_heosAudioComponent.PlayerId, newMuteState).WithErrorHandling(_heosAudioComponent).ConfigureAwait(false))
            {
                _heosAudioComponent.Logger.LogWarning(
                    "HEOS rejected mute change for {ComponentId} at {Hostname}: pid={PlayerId}, requestedMute={RequestedMute}",
                    _heosAudioComponent.Id,
                    _heosAudioComponent.Hostname,
                    _heosAudioComponent.PlayerId,
                    newMuteState);
                return;
            }

            Volume notifiedVolume;
            // Stores the level that was just read along with the new mute, and bumps the revision
            // so a pending absolute volume write will not commit over it.
            lock (_avrStateLock)
            {
                _cachedPercentage = current.Level;
                _cachedIsMuted = newMuteState;
                _heosStateRevision++;
                notifiedVolume = new Volume(PercentageToDecibel(current.Level), newMuteState,
                    $"{current.Level}%");
            }

            await _notificationService.Notify(new VolumeChangedNotification(_heosAudioComponent, notifiedVolume, newMuteState)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and not rethrown. The caller cannot tell whether the
            // toggle happened.
            _heosAudioComponent.Logger.LogWarning(ex, "Failed to toggle mute for HEOS component {ComponentId} at {Hostname}", _heosAudioComponent.Id, _heosAudioComponent.Hostname);
        }
        finally
        {
            _muteGate.Release();
        }
    }

    /// <summary>
    /// Checks run in this order: lifecycle and attempt policy, the confirmed flag, an in-flight
    /// probe, the back-off window, then the session.
    /// </summary>
    internal Task<bool> EnsureAvrVolumeControlAvailableAsync()
    {
        // Returns false at once when AVR control should not be tried or the lifecycle is inactive.
        if (!_heosAudioComponent.ShouldAttemptAvrControl || !_heosAudioComponent.IsAvrControlLifecycleActive)
        {
            return Task.FromResult(false);
        }

        lock (_avrProbeLock)
        {
            if (IsAvrVolumeControlAvailable)
            {
                return Task.FromResult(true);
            }

            var currentProbe = _avrProbeTask;
            if (currentProbe is not null && !currentProbe.IsCompleted)
            {
                return _avrProbeTask!;
            }
            // After a failed probe, callers within the 5 second window get false and take the HEOS
            // branch.
            if (DateTimeOffset.UtcNow < _retryAvrProbeAfterUtc)
            {
                return Task.FromResult(false);
            }

            if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
            {
                return Task.FromResult(false);
            }

            // The previous token source is disposed before it is replaced. All of this runs under
            // the probe lock, so only one probe can start.
            _avrProbeCts?.Dispose();
            _avrProbeCts = new CancellationTokenSource();
            _avrProbeTask = ProbeAvrVolumeControlAsync(avrClient, generation, _avrProbeCts.Token);
            return _avrProbeTask;
        }
    }

    /// <summary>
    /// Returns true only when the receiver reports a master volume and the session is still
    /// current. Only then does it set the availability flag.
    /// </summary>
    private async Task<bool> ProbeAvrVolumeControlAsync(
        DenonAvrControlClient avrClient,
        long generation,
        CancellationToken cancellationToken)
    {
        _heosAudioComponent.Logger.LogDebug(
            "Probing Denon/Marantz master-volume control for {ComponentId} at {Hostname}:23 with MV?",
            _heosAudioComponent.Id,
            _heosAudioComponent.Hostname);

        var masterVolumeDb = await avrClient.QueryMasterVolumeAsync(cancellationToken).ConfigureAwait(false);
        // Cancellation or a replaced session returns false without setting a back-off, so the next
        // call may probe at once.
        if (cancellationToken.IsCancellationRequested || !_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation))
        {
            return false;
        }
        // No answer sets the retry time 5 seconds ahead.
        if (!masterVolumeDb.HasValue)
        {
            lock (_avrProbeLock)
            {
                _retryAvrProbeAfterUtc = DateTimeOffset.UtcNow + AvrProbeRetryDelay;
            }
            _heosAudioComponent.Logger.LogDebug(
                "Denon/Marantz master-volume probe failed for {ComponentId} at {Hostname}:23; a later volume or mute request will retry the probe",
                _heosAudioComponent.Id,
                _heosAudioComponent.Hostname);
            return false;
        }
        var muteState = avrClient.CachedMuteState ?? await avrClient.QueryMuteStateAsync(cancellationToken).ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested || !_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation))
        {
            return false;
        }

        // Set before mute is known, so the AVR branch is used even if the mute query failed.
        IsAvrVolumeControlAvailable = true;
        lock (_avrProbeLock)
        {
            _retryAvrProbeAfterUtc = DateTimeOffset.MinValue;
        }
        // Publishing requires a known mute state, because notifications wait for a cached mute
        // anyway.
        if (muteState.HasValue)
        {
            await PublishAvrStateIfChangedAsync(masterVolumeDb, muteState).ConfigureAwait(false);
        }
        else
        {
            _heosAudioComponent.Logger.LogDebug(
                "Denon/Marantz master-volume control was confirmed for {ComponentId}, but the initial MU? state was unavailable; publication waits for an authoritative mute value",
                _heosAudioComponent.Id);
        }
        _heosAudioComponent.Logger.LogInformation(
            "Denon/Marantz master-volume control available for {ComponentId} at {Hostname}:23; reportedVolumeDb={VolumeDb}",
            _heosAudioComponent.Id,
            _heosAudioComponent.Hostname,
            masterVolumeDb.Value);
        return true;
    }

    /// <summary>
    /// Connects the capability by wiring up player change events.
    /// </summary>
    public void Connect()
    {
        if (_heosAudioComponent.HeosClient == null)
        {
            return;
        }

        // Removing the handler before adding it keeps repeated Connect calls from registering it
        // twice.
        _heosAudioComponent.AvrStateChanged -= OnAvrStateChanged;
        _heosAudioComponent.AvrStateChanged += OnAvrStateChanged;

        // Subscribe to HEOS volume/mute changes (event-driven, no polling).
        // While AVR master-volume control is available these events are ignored.
        _volumeChangedSubscription?.Dispose();
        // Replaces any earlier subscription, and only events for this player id get through.
        _volumeChangedSubscription = _heosAudioComponent.HeosClient.Events
            .OfType<PlayerVolumeChangedEvent>()
            .Where(e => e.PlayerId == _heosAudioComponent.PlayerId)
            .Subscribe(e =>
            {
                if (IsAvrVolumeControlAvailable)
                {
                    return;
                }

                // The revision bump stops a pending absolute write in AdjustVolumeDb from
                // committing over this event's level.
                lock (_avrStateLock)
                {
                    _cachedPercentage = e.Level;
                    _cachedIsMuted = e.Mute;
                    _heosStateRevision++;
                }

                var volume = new Volume(
                    PercentageToDecibel(e.Level),
                    e.Mute,
                    $"{e.Level}%");

                // The returned task is not awaited inside the callback.
                _notificationService.Notify(new VolumeChangedNotification(_heosAudioComponent, volume, e.Mute));
            });
    }

    /// <summary>
    /// Disconnects the capability by cleaning up event handlers.
    /// </summary>
    public void Disconnect()
    {
        _heosAudioComponent.AvrStateChanged -= OnAvrStateChanged;
        _volumeChangedSubscription?.Dispose();
        _volumeChangedSubscription = null;
        // Cancelling makes an in-flight probe return false without setting the availability flag.
        lock (_avrProbeLock)
        {
            _avrProbeCts?.Cancel();
            _avrProbeCts?.Dispose();
            _avrProbeCts = null;
            _avrProbeTask = null;
            _retryAvrProbeAfterUtc = DateTimeOffset.MinValue;
        }
        // Cleared so that the next volume or mute request probes again.
        IsAvrVolumeControlAvailable = false;
        lock (_avrStateLock)
        {
            _cachedAvrDecibel = null;
            _cachedAvrIsMuted = null;
            _cachedPercentage = null;
            _cachedIsMuted = false;
            // The bump stops any AdjustVolumeDb that is still running from committing into the
            // cleared cache.
            _heosStateRevision++;
        }
    }

    private void OnAvrStateChanged(object? sender, DenonAvrStateChangedEventArgs args)
    {
        // Ignores the event unless AVR control is confirmed, the sender is the current client, and
        // master volume or mute is among the changed fields.
        if (!IsAvrVolumeControlAvailable
            || !_heosAudioComponent.IsCurrentAvrControlClient(sender)
            || (args.ChangedFields & (DenonAvrStateFields.MasterVolume | DenonAvrStateFields.MuteState)) == 0)
        {
            return;
        }

        // An invalidation only clears the affected caches, so the next reported value counts as a
        // change. It sends no notification.
        if (args.IsInvalidation)
        {
            lock (_avrStateLock)
            {
                if (args.ChangedFields.HasFlag(DenonAvrStateFields.MasterVolume))
                {
                    _cachedAvrDecibel = null;
                    _cachedPercentage = null;
                }
                if (args.ChangedFields.HasFlag(DenonAvrStateFields.MuteState))
                {
                    _cachedAvrIsMuted = null;
                }
            }
            return;
        }

        // Unchanged fields pass null, so the publish step leaves their caches as they are.
        var masterVolumeDb = args.ChangedFields.HasFlag(DenonAvrStateFields.MasterVolume)
            ? args.MasterVolumeDb
            : null;
        var isMuted = args.ChangedFields.HasFlag(DenonAvrStateFields.MuteState)
            ? args.IsMuted
            : null;
        // Fire-and-forget: the task is discarded, so its faults go unobserved.
        _ = PublishAvrStateIfChangedAsync(masterVolumeDb, isMuted);
    }

    /// <summary>
    /// Merges partial state into the caches. It notifies only when something changed, AVR control
    /// is confirmed and a mute state is cached. The volume in the notification is null while no
    /// decibel value is cached.
    /// </summary>
    private async Task PublishAvrStateIfChangedAsync(double? masterVolumeDb, bool? isMuted)
    {
        VolumeChangedNotification? notification = null;
        lock (_avrStateLock)
        {
            var changed = false;
            // For example, with -30 cached, -30 changes nothing, while -29.5 is cached and sets
            // the level to 63 (50.5/80 is 63.125).
            if (masterVolumeDb.HasValue && _cachedAvrDecibel != masterVolumeDb)
            {
                _cachedAvrDecibel = masterVolumeDb.Value;
                _cachedPercentage = DecibelToPercentage(masterVolumeDb.Value);
                changed = true;
            }
            if (isMuted.HasValue && _cachedAvrIsMuted != isMuted.Value)
            {
                _cachedAvrIsMuted = isMuted.Value;
                changed = true;
            }
            // After a probe with unknown mute, decibel changes are cached silently until a mute
            // value arrives.
            if (changed && IsAvrVolumeControlAvailable && _cachedAvrIsMuted is { } currentMute)
            {
                var volume = _cachedAvrDecibel is { } currentDecibel
                    ? new Volume(
                        currentDecibel,
                        currentMute,
                        $"{currentDecibel:0.0} dB (AVR master volume)")
                    : null;
                notification = new VolumeChangedNotification(_heosAudioComponent, volume, currentMute);
            }
        }

        if (notification != null)
        {
            // The notification is sent outside the lock, as in the other publish paths.
            await _notificationService.Notify(notification).ConfigureAwait(false);
        }
    }
}
