/*
 * Turns audio-component notifications, Windows session and power events, and a one-second timer
 * into queued preset runs. Each tick reloads the presets, fires due schedules, and acquires every
 * component that a device trigger names. Each such component is kept as an ObservedDevice baseline
 * and polled at most every five seconds. A device trigger fires only on a real transition between
 * two known values, so a first reading only sets the baseline. Every batch chains onto
 * _executionTask, so batches run one after another, with each preset run through the dispatcher.
 * _gate guards all shared state. Start must come before any handler does work, and Stop releases
 * every acquired component.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Features.Presets.StandardPresetTriggers;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Serilog;

namespace ValsaNia.Features.Presets.Services;

/// <summary>
/// Implements one listener interface per notification kind. Each device handler locks _gate, checks
/// that the notified component is the observed instance, and passes the new value to Observe.
/// </summary>
internal sealed class PresetTriggerMonitorService : IDisposable,
    INotificationListner<InputSelectionChangedNotification>, INotificationListner<PowerStateChangedNotification>,
    INotificationListner<NowPlayingChangedNotification>, INotificationListner<VolumeChangedNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>, INotificationListner<ActiveComponentChangedNotification>,
    INotificationListner<ApplicationStartedNotification>, INotificationListner<ApplicationShutdownNotification>
{
    private readonly ILogger _logger = Log.ForContext<PresetTriggerMonitorService>();

    private readonly IPresetsService _presetsService;
    private readonly INotificationService _notifications;
    private readonly IAudioComponentManager _manager;
    private readonly IAudioComponentRegistry _registry;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;
    private readonly IDispatcherService _dispatcher;
    private readonly IPresetSystemEvents _systemEvents;
    private readonly PresetExecutionActivity _activity;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards every mutable field below. The timer callback, notification handlers, system events,
    /// polls and the execution task all reach these fields from different threads.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by component id. RefreshDevices keeps only ids that a device or input-source trigger
    /// references. Each entry holds a component acquired from the manager, which Stop or
    /// RefreshDevices must release.
    /// </summary>
    private readonly Dictionary<string, ObservedDevice> _devices = [];
    /// <summary>
    /// Snapshot that Start and every tick replace, so preset edits take effect within about a
    /// second.
    /// </summary>
    private Preset[] _presets = [];
    /// <summary>
    /// Its token is captured by queued batches, ticks and reads. Cancelling it in Stop ends them at
    /// their next check.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private ITimer? _timer;
    private bool _started, _shuttingDown, _suspended;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so a timer callback that arrives while a tick is still
    /// running returns at once.
    /// </summary>
    private int _ticking;
    /// <summary>
    /// Tail of the preset batch chain. Each new batch awaits this task before running.
    /// </summary>
    private Task _executionTask = Task.CompletedTask;
    /// <summary>
    /// Number of batches not yet finished. While it is above zero, batches from device events are
    /// dropped, so state changes made by running presets do not start more presets.
    /// </summary>
    private int _queuedBatches;
    /// <summary>
    /// Maps "presetId:triggerId" to the local date the schedule last fired, so a trigger fires at
    /// most once per day.
    /// </summary>
    private readonly Dictionary<string, DateOnly> _scheduleRuns = [];
    /// <summary>
    /// Last active component id per component type, used as the previous id when the active
    /// component changes.
    /// </summary>
    private readonly Dictionary<AudioComponentType, string> _selectedDevices = [];
    /// <summary>
    /// Time of the last schedule check. CheckSchedules compares it with now to detect a crossed
    /// clock minute.
    /// </summary>
    private DateTimeOffset _lastScheduleCheck;
    /// <summary>
    /// Last session event delivered. A repeat of the same event is dropped.
    /// </summary>
    private PresetSystemEvent? _lastSessionEvent;
    /// <summary>
    /// _lastResume throttles resume events. _nextDevicePoll is the earliest time of the next device
    /// poll, and default means poll on the next tick.
    /// </summary>
    private DateTimeOffset _lastResume, _nextDevicePoll;

    public PresetTriggerMonitorService(IPresetsService presetsService, INotificationService notifications,
        IAudioComponentManager manager, IAudioComponentRegistry registry, IAudioComponentCapabilitiesResolver capabilities,
        IDispatcherService dispatcher, IPresetSystemEvents systemEvents, PresetExecutionActivity activity, TimeProvider time)
    {
        _presetsService = presetsService;
        _notifications = notifications;
        _manager = manager;
        _registry = registry;
        _capabilities = capabilities;
        _dispatcher = dispatcher;
        _systemEvents = systemEvents;
        _activity = activity;
        _time = time;
    }

    /// <summary>
    /// Does nothing if already started. All per-session state is reset before the listener, system
    /// events and timer are attached, so the first events see a fresh baseline.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            _shuttingDown = _suspended = false;
            _lifetime = new();
            _presets = _presetsService.GetPresets();
            _lastScheduleCheck = _time.GetUtcNow();
            // Default forces the first tick to poll devices immediately.
            _nextDevicePoll = default;
            _scheduleRuns.Clear();
            _selectedDevices.Clear();
            _lastSessionEvent = null;
            _lastResume = default;
            _notifications.RegisterListener(this);
            _systemEvents.Changed += OnSystemEvent;
            _systemEvents.Start();
            // Zero due time runs the first tick at once, then every second. The returned task is
            // discarded, so TickSafely catches all of its errors.
            _timer = _time.CreateTimer(_ => _ = TickSafely(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Does nothing if not started. Flags and collections are swapped under the lock, while
    /// cancelling, unregistering and releasing happen after it, so no outside call runs while _gate
    /// is held.
    /// </summary>
    public void Stop()
    {
        ObservedDevice[] devices;
        CancellationTokenSource? lifetime;
        lock (_gate)
        {
            if (!_started) return;
            _started = false;
            _timer?.Dispose();
            _timer = null;
            lifetime = _lifetime;
            _lifetime = null;
            // Snapshot so the components can be released after the dictionary is cleared.
            devices = _devices.Values.ToArray();
            _devices.Clear();
        }
        // Cancelling stops queued batches between presets and makes IsCurrent false for in-flight
        // reads, so their results are discarded.
        lifetime?.Cancel();
        lifetime?.Dispose();
        _notifications.UnregisterListener(this);
        _systemEvents.Changed -= OnSystemEvent;
        _systemEvents.Stop();
        foreach (var device in devices)
            _manager.Release(device.Component.Id, nameof(PresetTriggerMonitorService));
    }

    /// <summary>
    /// Disposing is the same as stopping, so it can be called after Stop without effect.
    /// </summary>
    public void Dispose() => Stop();

    /// <summary>
    /// Selects presets that have a trigger of the given type whose AudioComponentId equals deviceId
    /// and whose options match value. Each null argument acts as a wildcard. For example, a
    /// WindowsSessionPresetTrigger event passes only a value, so device ids are ignored.
    /// </summary>
    private void QueueMatching(string type, string? deviceId = null, string? value = null, bool deviceEvent = true)
    {
        lock (_gate)
        {
            var presets = _presets.Where(preset => preset.Triggers.Any(trigger => trigger.Type == type
                && (deviceId is null
                    || trigger.Parameters.GetValueOrDefault("AudioComponentId") == deviceId)
                && (value is null || PresetTriggerOptions.Matches(trigger, value)))).ToArray();
            QueuePresets(presets, deviceEvent);
        }
    }

    /// <summary>
    /// Appends one batch to the execution chain. It is dropped when the service is stopped,
    /// suspended, shutting down (unless this is the shutdown batch) or given no presets. Device
    /// batches are also dropped while another batch is queued or while _activity suppresses device
    /// triggers.
    /// </summary>
    private void QueuePresets(Preset[] presets, bool deviceEvent, Action<string>? status = null, bool shutdown = false)
    {
        Task previous;
        CancellationToken token;
        lock (_gate)
        {
            if (!_started || (_shuttingDown && !shutdown) || _suspended || presets.Length == 0) return;
            if (deviceEvent && (_queuedBatches > 0 || _activity.SuppressDeviceTriggers)) return;
            // Captured now, so a later Stop cancels this batch even though it runs after earlier
            // batches.
            token = _lifetime!.Token;
            previous = _executionTask;
            _queuedBatches++;
            // Device and inactivity providers can emit while every AudioComponentManager lock is held. Keep that
            // same global order for all queued preset batches, including system/session triggers, by dispatching
            // here and performing the provider command from the dispatcher action. Also order startup before
            // later component events, so a manager-triggered mute cannot be overwritten by its startup preset.
            _executionTask = Task.Run(async () =>
            {
                try
                {
                    // Waiting for the prior batch keeps batches in queue order. The body's own
                    // catch blocks keep earlier batches from faulting.
                    await previous.ConfigureAwait(false);
                    // The activity scope covers the whole batch and is disposed when the batch
                    // ends, including on cancellation.
                    using var suppression = _activity.Begin();
                    foreach (var preset in presets)
                    {
                        // Checked between presets and again inside the dispatcher action, because
                        // that action may start only after Stop.
                        if (token.IsCancellationRequested) break;
                        try
                        {
                            await _dispatcher.InvokeAsync(async () =>
                            {
                                if (token.IsCancellationRequested) return;
                                status?.Invoke($"Running preset: {preset.Name}");
                                var result = await _presetsService.ExecutePreset(preset);
                                // Failed actions are only logged as warnings, and the rest of the
                                // batch continues.
                                foreach (var error in result.Errors)
                                    _logger.Warning("Preset '{Preset}' trigger action '{Action}' failed: {Reason}", preset.Name, error.ActionDisplayName, error.Message);
                            }).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // A preset that throws is logged, and the remaining presets in the
                            // batch still run.
                            _logger.Error(exception, "Failed to run triggered preset '{Preset}'", preset.Name);
                        }
                    }
                }
                finally
                {
                    // Decremented in finally, so a failed batch cannot leave device triggers
                    // blocked.
                    lock (_gate)
                    {
                        _queuedBatches--;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Returns the current tail, which completes once every batch queued so far has finished.
    /// Batches queued later are not included.
    /// </summary>
    internal Task DrainAsync()
    {
        lock (_gate) return _executionTask;
    }

    public Task HandleNotification(ApplicationStartedNotification notification)
    {
        // Startup is not a device event, so this batch is not dropped by the queued-batch rule.
        // Returning the drain lets the sender await the startup presets.
        QueueMatching("ProgramStartupPresetTrigger", deviceEvent: false);
        return DrainAsync();
    }

    public Task HandleNotification(ApplicationShutdownNotification notification)
    {
        lock (_gate)
        {
            if (!_started) return Task.CompletedTask;
            // Set before queueing, so later ordinary batches and ticks are ignored. The shutdown
            // flag lets this one batch pass that check.
            _shuttingDown = true;
            // Provider disposal follows this notification while its lock is held. Stay in that same notification
            // callback so an asynchronous shutdown command cannot deadlock by waiting to acquire the same lock.
            var presets = _presets.Where(preset => preset.Triggers.Any(trigger => trigger.Type == "ProgramShutdownPresetTrigger")).ToArray();
            // The lock is re-entrant for the same thread, so calling QueuePresets here keeps the
            // whole step under one hold of _gate.
            QueuePresets(presets, deviceEvent: false, notification.UpdateStatus, shutdown: true);
            // Returns the full chain, so the sender also waits for earlier batches that are still
            // running.
            return _executionTask;
        }
    }

    /// <summary>
    /// Unknown power is passed as null, which clears the stored value instead of firing a
    /// transition.
    /// </summary>
    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        lock (_gate)
        {
            // Passing the component reference makes a notification from an older instance with the
            // same id find no device.
            var device = FindConnectedDevice(notification.AudioComponent.Id, notification.AudioComponent);
            if (device is not null) Observe(device, "PowerStateChangedPresetTrigger", notification.PowerState == PowerState.Unknown ? null : notification.PowerState.ToString());
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The playback value is routed through ObservePlayback, so power state can override it.
    /// </summary>
    public Task HandleNotification(NowPlayingChangedNotification notification)
    {
        lock (_gate)
        {
            var device = FindConnectedDevice(notification.AudioComponentId);
            if (device is not null) ObservePlayback(device, notification.CurrentTrackInfo.IsPlaying);
        }
        return Task.CompletedTask;
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        lock (_gate)
        {
            var device = FindConnectedDevice(notification.AudioComponent.Id, notification.AudioComponent);
            if (device is not null) Observe(device, "MuteStateChangedPresetTrigger", notification.IsMuted ? "Muted" : "Unmuted");
        }
        return Task.CompletedTask;
    }

    public Task HandleNotification(InputSelectionChangedNotification notification)
    {
        lock (_gate)
        {
            var device = FindConnectedDevice(notification.AudioComponentId);
            if (device is not null) Observe(device, "InputSourceChangedPresetTrigger", notification.NewInputSourceId);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Acts only when the notification is for the observed instance and its status still equals
    /// NewStatus, so out-of-order status notifications are skipped.
    /// </summary>
    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        lock (_gate)
        {
            if (_started && _devices.TryGetValue(notification.AudioComponent.Id, out var device)
                && ReferenceEquals(device.Component, notification.AudioComponent) && device.Component.Status == notification.NewStatus)
                ObserveConnection(device);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Compares the current status with the last seen Connected flag. Any change resets the
    /// baselines and bumps the epoch, so reads started before the change are discarded.
    /// </summary>
    private void ObserveConnection(ObservedDevice device)
    {
        var connected = device.Component.Status == AudioComponentStatus.Connected;
        if (connected == device.Connected) return;
        var reconnected = device.HasConnected;
        device.Connected = connected;
        device.HasConnected |= connected;
        device.Reset();
        // Fires only if this session saw the device connected before. A device acquired while
        // disconnected sets a baseline on its first connection, and only later disconnects and
        // reconnects fire.
        if (reconnected) QueueMatching("DeviceConnectionChangedPresetTrigger", device.Component.Id, connected ? "Connected" : "Disconnected");
    }

    /// <summary>
    /// Uses the stored active id as the previous id, falling back to PreviousComponentId only when
    /// the type has no entry yet. Fires when the previous and new ids are both known and differ,
    /// and a trigger's SelectedDeviceId, if set, equals the new id.
    /// </summary>
    public Task HandleNotification(ActiveComponentChangedNotification notification)
    {
        lock (_gate)
        {
            if (!_started) return Task.CompletedTask;
            var previous = _selectedDevices.GetValueOrDefault(notification.ComponentType, notification.PreviousComponentId);
            var current = notification.NewComponent?.Id;
            // A null new component is stored as null, so the next change has no previous id and
            // fires nothing.
            _selectedDevices[notification.ComponentType] = current!;
            if (previous is not null && current is not null && previous != current)
            {
                var presets = Array.FindAll(_presets, preset => preset.Triggers.Exists(trigger => trigger.Type == "ActiveDeviceChangedPresetTrigger"
                    && PresetTriggerOptions.Matches(trigger, notification.ComponentType.ToString())
                    && (!trigger.Parameters.TryGetValue("SelectedDeviceId", out var selectedId) || string.IsNullOrEmpty(selectedId) || selectedId == current)));
                // Passed as a device event, so it is dropped while another batch is queued.
                QueuePresets(presets, true);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when the service is stopped or suspended, when the id is not observed or not
    /// connected, or when the reference given belongs to a different instance.
    /// </summary>
    private ObservedDevice? FindConnectedDevice(string id, IAudioComponent? component = null)
    {
        if (!_started || _suspended || !_devices.TryGetValue(id, out var device) || device.Component.Status != AudioComponentStatus.Connected
            || (component is not null && !ReferenceEquals(device.Component, component)))
            return null;
        return device;
    }

    private void ObservePlayback(ObservedDevice device, bool? playing)
    {
        // Playback sources differ by power state: Connect can report stale Qobuz metadata while powered off,
        // while Chromecast can remain "playing" after being turned off. If power monitoring is available,
        // only an On state is authoritative for playback triggers. Devices without power monitoring retain
        // their playback source as the best and only available signal.
        if (_capabilities.GetCapabilitiesFor(device.Component).FindCapability<IPowerControlCapability>() is not null
            && device.Values.GetValueOrDefault("PowerStateChangedPresetTrigger") != "On")
            playing = null;
        // True maps to "Playing", false to "Inactive" and null to no value. Null clears the stored
        // state and resets inactivity in Observe, so it neither fires nor counts toward
        // inactivity.
        Observe(device, "PlaybackStateChangedPresetTrigger", playing is null ? null : playing.Value ? "Playing" : "Inactive");
    }

    /// <summary>
    /// Stores one observed value and queues presets on a real transition. A type whose capability
    /// the device lacks is forced to null. The version bump on every observation makes any
    /// ReadState that began earlier discard its result.
    /// </summary>
    private void Observe(ObservedDevice device, string type, string? value)
    {
        var capabilities = _capabilities.GetCapabilitiesFor(device.Component);
        var expectedCapability = type switch
        {
            "PowerStateChangedPresetTrigger" => capabilities.HasCapability<IPowerControlCapability>(),
            "PlaybackStateChangedPresetTrigger" => capabilities.HasCapability<INowPlayingUpdatesCapability>(),
            "MuteStateChangedPresetTrigger" => capabilities.HasCapability<IVolumeControlCapability>(),
            "DeviceGroupChangedPresetTrigger" => capabilities.HasCapability<IDeviceGroupStatusCapability>(),
            "InputSourceChangedPresetTrigger" => capabilities.HasCapability<IInputSelectionCapability>(),
            _ => false
        };
        if (!expectedCapability) value = null;

        var old = device.Values.GetValueOrDefault(type);
        device.Versions[type] = device.Versions.GetValueOrDefault(type) + 1;
        if (value is null) device.Values.Remove(type);
        else device.Values[type] = value;
        // Power leaving On clears the playback value, bumps its version and resets inactivity, so
        // a playback reading in flight from before cannot land.
        if (type == "PowerStateChangedPresetTrigger" && value != "On" && (expectedCapability || old is not null))
        {
            // Power supplies the playback state. Remove stale "Playing" on power-off.
            device.Values.Remove("PlaybackStateChangedPresetTrigger");
            device.Versions["PlaybackStateChangedPresetTrigger"] = device.Versions.GetValueOrDefault("PlaybackStateChangedPresetTrigger") + 1;
            device.ResetInactivity();
        }
        if (type == "PlaybackStateChangedPresetTrigger")
        {
            if (value == "Inactive")
            {
                var now = _time.GetUtcNow();
                // A brief false playback poll must not erase the "continuous playback" history and grant more
                // than one full timeout later. Keep recent baseline evidence so a response that repeats the
                // same transition observes the elapsed off period; repeated Inactive can never extend pre-existing
                // or already observed continuous inactivity.
                if (device.PlaybackConfirmedAt is not { } confirmed || now - confirmed > TimeSpan.FromSeconds(15))
                    device.ResetInactivity();
                // Only the first Inactive of a run sets InactiveSince, and each later one
                // refreshes the confirmation. For example, Inactive at 10:00:00 and again at
                // 10:00:10 keeps InactiveSince at 10:00:00, but a 20-second gap restarts it.
                device.InactiveSince ??= now;
                device.PlaybackConfirmedAt = now;
            }
            else
            {
                device.ResetInactivity();
            }
        }
        // Only a change between two known values fires. For example, null to "On" only sets the
        // baseline, while "Off" to "On" queues presets matching "On".
        if (old is null || value is null || old == value) return;

        // The input-source trigger's own Matches is used instead of the generic option match.
        if (type == "InputSourceChangedPresetTrigger")
        {
            // Match the configured stable source IDs here so preserved settings and legacy aliases continue to work.
            var presets = Array.FindAll(_presets, preset => preset.Triggers.Exists(trigger => trigger.Type == type
                && new InputSourceChangedPresetTrigger().Matches(trigger, device.Component.Id, value)));
            QueuePresets(presets, true);
        }
        else
        {
            // Matches triggers for this component whose options accept the new value.
            QueueMatching(type, device.Component.Id, value);
        }
    }

    /// <summary>
    /// Suspended and Resumed set _suspended, restart the schedule clock so the gap is not treated
    /// as elapsed, and reset every device baseline. A suspend never queues presets, and a resume
    /// queues them only if more than five seconds have passed since the last accepted resume.
    /// </summary>
    private void OnSystemEvent(PresetSystemEvent systemEvent)
    {
        lock (_gate)
        {
            if (!_started || _shuttingDown) return;
            var now = _time.GetUtcNow();
            if (systemEvent is PresetSystemEvent.Resumed or PresetSystemEvent.Suspended)
            {
                _suspended = systemEvent == PresetSystemEvent.Suspended;
                _lastScheduleCheck = now;
                foreach (var device in _devices.Values)
                    device.Reset();
                if (_suspended || now - _lastResume < TimeSpan.FromSeconds(5)) return;
                // POWERBROADCAST_SETTING follows resume-automatic with an accessibility-only resume-suspend.
                // The UI shell treats that pair as one logical switch-back: otherwise unlock could schedule and
                // execute a second complete preset while Windows still holds the foreground.
                _lastResume = now;
            }
            else
            {
                // WM_WTSSESSION_CHANGE is session-scoped and can duplicate state. User switching reports both
                // SessionDisconnect and SessionLock for one visible change; direct remote lock/unlock differ. Deliver
                // a distinct lock/unlock instead of dropping it after a stubborn remote session appears locked.
                if (_lastSessionEvent == systemEvent) return;
                _lastSessionEvent = systemEvent;
            }
            // The enum name is the value matched against each WindowsSessionPresetTrigger's
            // options.
            QueueMatching("WindowsSessionPresetTrigger", value: systemEvent.ToString(), deviceEvent: false);
        }
    }

    /// <summary>
    /// Cancellation comes from Stop cancelling the lifetime token during a tick and is ignored
    /// without logging.
    /// </summary>
    private async Task TickSafely()
    {
        try
        {
            await TickAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // An unexpected failure must not stop the next refresh or become an unobserved background exception.
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to refresh preset triggers");
        }
    }

    /// <summary>
    /// Runs in order: reload presets and check schedules, acquire or release devices, poll at most
    /// every five seconds, then check inactivity. _gate is never held across an await, and the
    /// token is rechecked after each one.
    /// </summary>
    internal async Task TickAsync()
    {
        if (Interlocked.Exchange(ref _ticking, 1) != 0) return;
        try
        {
            ObservedDevice[] devices;
            CancellationToken token;
            lock (_gate)
            {
                if (!_started || _shuttingDown || _suspended) return;
                token = _lifetime!.Token;
                _presets = _presetsService.GetPresets();
                CheckSchedules();
            }
            await RefreshDevices(token).ConfigureAwait(false);
            lock (_gate)
            {
                if (token.IsCancellationRequested) return;
                devices = _devices.Values.ToArray();
                // Preset trigger devices are polled at most every five seconds, so overlapping polls on slow
                // devices cannot accumulate without bound.
                if (_time.GetUtcNow() < _nextDevicePoll) return;
                _nextDevicePoll = _time.GetUtcNow().AddSeconds(5);
            }
            // Devices are polled concurrently. Each read is capped at three seconds, so one
            // device's poll has a bounded length.
            await Task.WhenAll(devices.Select(device => PollDevice(device, token))).ConfigureAwait(false);
            lock (_gate)
            {
                // Inactivity is checked only after fresh readings, so the 15-second confirmation
                // window reflects this poll.
                if (!token.IsCancellationRequested) CheckInactivity();
            }
        }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>
    /// Collects the non-blank distinct AudioComponentIds of device and input-source triggers.
    /// Devices no longer referenced are dropped and released, and devices whose trigger
    /// configuration changed are reset. Missing devices are then acquired one at a time outside the
    /// lock.
    /// </summary>
    private async Task RefreshDevices(CancellationToken token)
    {
        string[] wantedIds;
        ObservedDevice[] removed;
        lock (_gate)
        {
            wantedIds = _presets.SelectMany(preset => preset.Triggers)
                .Where(trigger => trigger.Type == "InputSourceChangedPresetTrigger" || IsDeviceTrigger(trigger.Type))
                .Select(trigger => trigger.Parameters.GetValueOrDefault("AudioComponentId")).OfType<string>().Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToArray();
            removed = _devices.Values.Where(device => !wantedIds.Contains(device.Component.Id)).ToArray();
            foreach (var device in removed)
                _devices.Remove(device.Component.Id);
            foreach (var device in _devices.Values)
            {
                var key = WatchConfigurationKey(device.Component.Id);
                if (key != device.ConfigurationKey)
                {
                    device.ConfigurationKey = key;
                    device.Reset();
                    // Forces a poll on this tick so the reset device gets a new baseline.
                    _nextDevicePoll = default;
                }
            }
        }
        foreach (var device in removed)
            _manager.Release(device.Component.Id, nameof(PresetTriggerMonitorService));

        foreach (var id in wantedIds)
        {
            lock (_gate)
            {
                if (token.IsCancellationRequested || _devices.ContainsKey(id)) continue;
            }
            var registration = _registry.FindRegistrationById(id);
            // An unregistered id is skipped and tried again on the next tick.
            if (registration is null) continue;
            try
            {
                var component = await _manager.AcquireAsync(registration, nameof(PresetTriggerMonitorService)).ConfigureAwait(false);
                lock (_gate)
                {
                    if (!token.IsCancellationRequested)
                    {
                        // The baseline lives with this observation session. Do not carry a previous instance or a
                        // stale in-flight response across a duplicate-name or removed-and-re-added configuration.
                        _devices[id] = new(component) { ConfigurationKey = WatchConfigurationKey(id) };
                        _nextDevicePoll = default; // Read immediately before waiting for the next cadence.
                        continue;
                    }
                }
                // Reached only when the service stopped during acquisition, so the component
                // acquired just now is released at once.
                _manager.Release(id, nameof(PresetTriggerMonitorService));
            }
            catch (Exception exception)
            {
                // The id stays out of _devices, so acquisition is tried again on the next tick.
                _logger.Warning(exception, "Could not observe preset trigger device {DeviceId}", id);
            }
        }
    }

    /// <summary>
    /// Excludes the input-source trigger, which RefreshDevices and PollDevice handle separately.
    /// </summary>
    internal static bool IsDeviceTrigger(string type) => type is "PowerStateChangedPresetTrigger"
        or "PlaybackStateChangedPresetTrigger" or "PlaybackInactivePresetTrigger" or "DeviceConnectionChangedPresetTrigger" or "MuteStateChangedPresetTrigger" or "DeviceGroupChangedPresetTrigger";

    /// <summary>
    /// Builds a sorted string of every trigger naming this device, such as
    /// "p1/t1/MuteStateChangedPresetTrigger/[AudioComponentId, d1]". The key changes only when one
    /// of those triggers is added, removed or edited.
    /// </summary>
    private string WatchConfigurationKey(string deviceId)
    {
        var entries = new List<string>();
        foreach (var preset in _presets)
            foreach (var trigger in preset.Triggers.Where(trigger => trigger.Parameters.GetValueOrDefault("AudioComponentId") == deviceId))
            {
                var parameters = string.Join(";", trigger.Parameters.OrderBy(entry => entry.Key));
                entries.Add($"{preset.Id}/{trigger.Id}/{trigger.Type}/{parameters}");
            }
        return string.Join("|", entries.OrderBy(entry => entry));
    }

    /// <summary>
    /// Checks the connection first, which may fire connection triggers. It then reads only the
    /// states that this device's triggers use. The reads run in sequence, power before playback, so
    /// ObservePlayback sees the new power value.
    /// </summary>
    private async Task PollDevice(ObservedDevice device, CancellationToken token)
    {
        HashSet<string> types;
        lock (_gate)
        {
            if (!IsCurrent(device, token)) return;
            ObserveConnection(device);
            if (!device.Connected) return;
            types = _presets.SelectMany(preset => preset.Triggers)
                .Where(trigger => trigger.Parameters.GetValueOrDefault("AudioComponentId") == device.Component.Id)
                .Select(trigger => trigger.Type).ToHashSet();
        }

        var capabilities = _capabilities.GetCapabilitiesFor(device.Component);
        var power = capabilities.FindCapability<IPowerControlCapability>();
        var observesPlayback = types.Contains("PlaybackStateChangedPresetTrigger")
            || types.Contains("PlaybackInactivePresetTrigger");
        // Power is also read for playback triggers when the device can report it, because
        // ObservePlayback trusts playback only while the device is On.
        if (types.Contains("PowerStateChangedPresetTrigger") || (power is not null && observesPlayback))
            await ReadState(device, "PowerStateChangedPresetTrigger", async ct =>
            {
                // Reached when a power trigger is set but the device lacks the capability. Null
                // clears the stored value.
                if (power is null) return null;
                var state = await power.GetPowerState().WaitAsync(ct).ConfigureAwait(false);
                return state == PowerState.Unknown ? null : state.ToString();
            }, token).ConfigureAwait(false);
        // Read the provider for playback baselines even when the power trigger is absent, so an Off component
        // still satisfies a configured continuous-inactive period.
        if (observesPlayback)
            await ReadState(device, "PlaybackStateChangedPresetTrigger", async ct =>
            {
                var playback = capabilities.FindCapability<INowPlayingUpdatesCapability>();
                if (playback is null) return null;
                var now = await playback.GetWhatsNowPlaying().WaitAsync(ct).ConfigureAwait(false);
                return now is null ? null : now.IsPlaying ? "Playing" : "Inactive";
            }, token).ConfigureAwait(false);
        if (types.Contains("MuteStateChangedPresetTrigger"))
            await ReadState(device, "MuteStateChangedPresetTrigger", async ct =>
            {
                var volume = capabilities.FindCapability<IVolumeControlCapability>();
                if (volume is null) return null;
                var state = await volume.GetVolume().WaitAsync(ct).ConfigureAwait(false);
                return state is null ? null : state.IsMuted ? "Muted" : "Unmuted";
            }, token).ConfigureAwait(false);
        if (types.Contains("DeviceGroupChangedPresetTrigger"))
            await ReadState(device, "DeviceGroupChangedPresetTrigger", async ct =>
            {
                var grouping = capabilities.FindCapability<IDeviceGroupStatusCapability>();
                if (grouping is null) return null;
                var grouped = await grouping.GetIsGroupedAsync(ct).WaitAsync(ct).ConfigureAwait(false);
                return grouped is null ? null : grouped.Value ? "Joined" : "Left";
            }, token).ConfigureAwait(false);
        if (types.Contains("InputSourceChangedPresetTrigger"))
            await ReadState(device, "InputSourceChangedPresetTrigger", async ct =>
            {
                var input = capabilities.FindCapability<IInputSelectionCapability>();
                return input is null ? null : await input.GetActiveInputSourceId().WaitAsync(ct).ConfigureAwait(false);
            }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures the epoch and version, reads with a three-second timeout linked to the lifetime
    /// token, and applies the result only if nothing changed in the meantime.
    /// </summary>
    private async Task ReadState(ObservedDevice device, string type, Func<CancellationToken, Task<string?>> read, CancellationToken token)
    {
        long epoch;
        long version;
        lock (_gate)
        {
            if (!IsCurrent(device, token)) return;
            epoch = device.Epoch;
            version = device.Versions.GetValueOrDefault(type);
        }
        string? value = null;
        // The timeout runs on the injected TimeProvider.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3), _time);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        try { value = await read(cancellation.Token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested) { }
        lock (_gate)
        {
            // Discards the result if the device is no longer current, is disconnected, was reset,
            // or received a newer observation of this type during the read.
            if (!IsCurrent(device, token) || device.Component.Status != AudioComponentStatus.Connected || !device.Connected || device.Epoch != epoch || device.Versions.GetValueOrDefault(type) != version) return;
            if (type == "PlaybackStateChangedPresetTrigger") ObservePlayback(device, value is null ? null : value == "Playing");
            else Observe(device, type, value);
        }
    }

    /// <summary>
    /// Compares object identity, so a device that was dropped and acquired again under the same id
    /// rejects reads from the old session.
    /// </summary>
    private bool IsCurrent(ObservedDevice device, CancellationToken token) =>
        !token.IsCancellationRequested && _started && !_suspended && _devices.TryGetValue(device.Component.Id, out var current) && ReferenceEquals(current, device);

    /// <summary>
    /// Fires a PlaybackInactivePresetTrigger when Inactive was confirmed within the last 15 seconds
    /// and inactivity has lasted the configured minutes. Each trigger fires at most once per
    /// inactive run, until ResetInactivity clears FiredInactivity.
    /// </summary>
    private void CheckInactivity()
    {
        if (_activity.SuppressDeviceTriggers || _queuedBatches > 0) return;
        var now = _time.GetUtcNow();
        var ready = new List<Preset>();
        foreach (var preset in _presets)
        {
            var fire = false;
            foreach (var trigger in preset.Triggers.Where(trigger => trigger.Type == "PlaybackInactivePresetTrigger"))
            {
                var id = trigger.Parameters.GetValueOrDefault("AudioComponentId") ?? "";
                var minutes = PresetTriggerOptions.InactiveMinutes(trigger);
                if (id.Length == 0 || minutes is null || !_devices.TryGetValue(id, out var device) || !device.Connected) continue;
                var key = preset.Id + ":" + trigger.Id;
                // For example, with 10 minutes, InactiveSince at 10:00:00, confirmation at
                // 10:09:58 and now 10:10:01, the gaps are 3 s and 10 min 1 s, so the preset fires.
                if (device.PlaybackConfirmedAt is { } confirmed && now - confirmed <= TimeSpan.FromSeconds(15)
                    && device.InactiveSince is { } since && now - since >= TimeSpan.FromMinutes(minutes.Value)
                    && device.FiredInactivity.Add(key))
                    fire = true;
            }
            // A preset is queued once even if several of its triggers are ready.
            if (fire) ready.Add(preset);
        }
        QueuePresets(ready.ToArray(), true);
    }

    /// <summary>
    /// Acts only when the previous check was earlier than now and no more than 30 seconds ago, and
    /// the local clock minute has changed since then. For example, 08:59:59.5 followed by
    /// 09:00:00.5 crosses a minute, and ScheduledFor decides whether 09:00 matches.
    /// </summary>
    private void CheckSchedules()
    {
        var now = _time.GetUtcNow();
        var previous = _lastScheduleCheck;
        _lastScheduleCheck = now;
        // Revalidate the whole clock-minute condition, not just IsDue's window. The service can be unable to
        // poll for longer than that hour/one-minute window (for example during sleep), while a late refresh must
        // not run an hour later whose shifted UTC minute happens to equal the configured value.
        if (now <= previous || now - previous > TimeSpan.FromSeconds(30)) return;
        var local = TimeZoneInfo.ConvertTime(now, _time.LocalTimeZone);
        var previousLocal = TimeZoneInfo.ConvertTime(previous, _time.LocalTimeZone);
        if (local.Date == previousLocal.Date && local.Hour == previousLocal.Hour && local.Minute == previousLocal.Minute)
            return;
        var today = DateOnly.FromDateTime(local.Date);
        // Entries dated before yesterday are pruned, and only an entry dated today blocks a
        // trigger.
        foreach (var key in _scheduleRuns.Where(entry => entry.Value < today.AddDays(-1)).Select(entry => entry.Key).ToArray())
            _scheduleRuns.Remove(key);
        var ready = new List<Preset>();
        foreach (var preset in _presets)
        {
            var fire = false;
            foreach (var trigger in preset.Triggers.Where(trigger => trigger.Type == "ScheduledTimePresetTrigger"))
            {
                var key = preset.Id + ":" + trigger.Id;
                // Schedule before running, so a slow target device cannot create overlapping attempts. Record the
                // boundary instance on success or failure; an idle application always considers every preset.
                if (!PresetTriggerOptions.ScheduledFor(trigger, local) || _scheduleRuns.GetValueOrDefault(key) == today) continue;
                _scheduleRuns[key] = today;
                fire = true;
            }
            if (fire) ready.Add(preset);
        }
        // Schedule batches are not device events, so a running batch does not drop them.
        QueuePresets(ready.ToArray(), false);
    }

    /// <summary>
    /// Baseline of one acquired component for the current session. Connected and HasConnected start
    /// from its status at acquisition. Values holds the last known state per trigger type, Versions
    /// counts observations per type, and FiredInactivity holds the "presetId:triggerId" keys fired
    /// in the current inactive run.
    /// </summary>
    private sealed class ObservedDevice(IAudioComponent component)
    {
        public IAudioComponent Component { get; } = component;
        public bool Connected { get; set; } = component.Status == AudioComponentStatus.Connected;
        /// <summary>Whether this observation session has ever seen the component connected.</summary>
        public bool HasConnected { get; set; } = component.Status == AudioComponentStatus.Connected;
        public string ConfigurationKey { get; set; } = "";
        public long Epoch { get; private set; }
        public Dictionary<string, string> Values { get; } = [];
        public Dictionary<string, long> Versions { get; } = [];
        public DateTimeOffset? InactiveSince { get; set; }
        public DateTimeOffset? PlaybackConfirmedAt { get; set; }
        public HashSet<string> FiredInactivity { get; } = [];
        /// <summary>
        /// Bumping Epoch makes every read in flight discard its result, and clearing the values
        /// makes the next readings new baselines.
        /// </summary>
        public void Reset()
        {
            Epoch++;
            Values.Clear();
            Versions.Clear();
            ResetInactivity();
        }
        /// <summary>
        /// Restarts inactivity tracking and allows inactivity triggers to fire again.
        /// </summary>
        public void ResetInactivity()
        {
            InactiveSince = null;
            PlaybackConfirmedAt = null;
            FiredInactivity.Clear();
        }
    }
}
