/*
 * Keeps one audio component of the injected type selected, acquired and connected on behalf of the
 * app, and reports each change through the notification service. The selection lives in user
 * settings: SelectAsync stores it, cancels any activation in flight, releases the old component
 * and runs verify, acquire and connect. RestoreAsync and registry updates re-derive that
 * selection, and status notifications move the control state. A selection request object and a
 * version counter under a lock let an older async step detect that it was superseded, so it can
 * drop its result. A music-player switch may pause playback and resume it on the new component
 * within ten seconds.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValsaNia.Core;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentController : IAudioComponentController
    , INotificationListner<AudioComponentStatusChangedNotification>
    , INotificationListner<AudioComponentRegistryUpdateNotification>
{
    /// <summary>
    /// Remembers a playback resume owed to a user selection: the request object it belongs to, the
    /// component id it targets and the latest time it may still run.
    /// </summary>
    private sealed record PendingPlaybackResume(object Request, string Id, DateTimeOffset Deadline);

    private readonly IUserSettings _userSettings;
    private readonly INotificationService _notificationService;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IDeviceControlEntitlementService _deviceControlEntitlementService;
    private readonly ILogger<AudioComponentController> _logger;
    public AudioComponentType ComponentType { get; }
    /// <summary>
    /// Acquire and release both pass this string, so the owner identity has to stay identical for
    /// the component's whole lifetime.
    /// </summary>
    private string AcquisitionOwner => $"{nameof(AudioComponentController)} ({ComponentType})";
    private IAudioComponent? _activeComponent;
    private AudioComponentControlState _state;
    private CancellationTokenSource? _activationCancellationTokenSource;
    private Task? _activationOperationTask;
    /// <summary>
    /// Only the identity of this object matters. Each selection, suspend or dispose stores a fresh
    /// instance, and earlier async work compares against it to see whether it has been overtaken.
    /// </summary>
    private object _selectionRequest = new();
    /// <summary>
    /// Becomes false after a selection of null, which stops RestoreAsync from picking a component
    /// automatically until a real id is selected again.
    /// </summary>
    private bool _allowAutomaticSelection = true;
    private readonly IAudioComponentConnectionVerifier? _connectionVerifier;
    private readonly bool _restoreOnRegistryChange;
    private readonly AudioComponentControlAccess? _access;
    private readonly AudioComponentPlaybackSwitchService? _playbackSwitch;
    private readonly IConnectionManager? _connections;
    private readonly TimeProvider _time;
    private PendingPlaybackResume? _pendingResume;
    /// <summary>
    /// Last known id, host name and normalized MAC of the selected registration, which RestoreAsync
    /// uses to detect that the device moved or changed.
    /// </summary>
    private (string ComponentId, string Hostname, string MacAddress)? _endpoint;
    /// <summary>
    /// Re-entrancy guard, because RestoreAsync can trigger selection work that raises registry
    /// notifications which call RestoreAsync again.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Set once any restore has run, so registry updates keep restoring even while no component is
    /// selected.
    /// </summary>
    private bool _restorationRequested;
    private readonly object _ownership = new();
    /// <summary>
    /// Bumped under _ownership by each selection and each release. A pending acquisition commits
    /// only if the version it started with is still current.
    /// </summary>
    private long _selectionVersion;
    private volatile bool _disposed;

    /// <summary>
    /// Reads the persisted choice on every access instead of caching it, so it always reflects the
    /// latest SetValue.
    /// </summary>
    public string? SelectedComponentId => _userSettings.GetValue(UserSettingKeys.SelectedAudioComponent(ComponentType));
    public IAudioComponent? ActiveComponent => _activeComponent;

    public AudioComponentControlState State => _state;

    public AudioComponentController(
        IUserSettings userSettings,
        INotificationService notificationService,
        IAudioComponentManager audioComponentManager,
        IAudioComponentRegistry audioComponentRegistry,
        IFavoriteDevicesService favoriteDevicesService,
        IDeviceControlEntitlementService deviceControlEntitlementService,
        [ServiceKey] AudioComponentType audioComponentType,
        ILogger<AudioComponentController> logger,
        AudioControllerOptions? options = null,
        IAudioComponentConnectionVerifier? connectionVerifier = null,
        AudioComponentControlAccess? access = null,
        AudioComponentPlaybackSwitchService? playbackSwitch = null,
        IConnectionManager? connections = null,
        TimeProvider? timeProvider = null)
    {
        _userSettings = userSettings;
        _notificationService = notificationService;
        _audioComponentManager = audioComponentManager;
        _audioComponentRegistry = audioComponentRegistry;
        _favoriteDevicesService = favoriteDevicesService;
        _deviceControlEntitlementService = deviceControlEntitlementService;
        ComponentType = audioComponentType;
        _logger = logger;
        _restoreOnRegistryChange = options?.RestoreOnRegistryChange ?? true;
        _connectionVerifier = connectionVerifier;
        _access = access;
        _playbackSwitch = playbackSwitch;
        _connections = connections;
        _time = timeProvider ?? TimeProvider.System;
        notificationService.RegisterListener(this);
    }

    /// <summary>
    /// Detaches the source before cancelling, so a later activation installs its own. It then waits
    /// for the tracked operation to settle and discards its outcome.
    /// </summary>
    public async Task CancelActivationAsync()
    {
        var task = _activationOperationTask;
        var source = _activationCancellationTokenSource;
        _activationCancellationTokenSource = null;
        source?.Cancel();
        if (task is null)
            return;
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
            // The owning verification/connect operation reports its failure.
        }
    }

    public Task AttachToComponent(string componentId) => SelectAsync(componentId, userSelection: true);

    public Task RestoreSelectionAsync(string componentId) => SelectAsync(componentId, userSelection: false);

    /// <summary>
    /// A registration qualifies only if it lists this controller's type. When the optional access
    /// policy is present it decides, otherwise the entitlement service does.
    /// </summary>
    private bool CanSelect(AudioComponentRegistration registration)
        => registration.ComponentTypes.Contains(ComponentType)
           && (_access?.CanSelect(registration)
               ?? _deviceControlEntitlementService.CanControl(registration.Id));

    /// <summary>
    /// Sorted by display name with current-culture, case-insensitive order, so RestoreAsync's
    /// "first selectable" fallback is the alphabetically first one.
    /// </summary>
    public AudioComponentRegistration[] GetSelectableComponents()
        => _audioComponentRegistry.GetAllRegistrations()
            .Where(CanSelect)
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    private async Task SelectAsync(string? componentId, bool userSelection)
    {
        if (_disposed)
            return;
        if (componentId is not null)
        {
            // An id with no registration is not rejected here; it is still persisted and later
            // handled by RestoreAsync and ConnectToSelectedComponentAsync.
            var requested = _audioComponentRegistry.FindRegistrationById(componentId);
            if (requested is not null && !CanSelect(requested))
                return;
        }

        var previousId = SelectedComponentId;
        var previous = ActiveComponent;
        // The new id is saved before anything else, so every later check of SelectedComponentId,
        // including those in callbacks, already sees it.
        _userSettings.SetValue(UserSettingKeys.SelectedAudioComponent(ComponentType), componentId);
        var request = new object();
        _selectionRequest = request;
        _pendingResume = null;
        // A selection of null turns automatic fallback off. Any id turns it back on.
        _allowAutomaticSelection = componentId is not null;
        _activationCancellationTokenSource?.Cancel();
        _activationCancellationTokenSource = null;
        _activationOperationTask = null;
        // Invalidates any acquisition still awaiting the manager, so its result gets released
        // instead of committed.
        lock (_ownership)
            _selectionVersion++;
        // Subscribers learn that nothing is selected before the new component is acquired. The
        // acquisition later sends the matching notification with the component.
        if (previousId != componentId)
            await NotifySelectionAsync(previousId, null);
        if (componentId is not null)
            _connections?.Clear(componentId);
        // Only user selections of a music player prepare a playback switch. The callback lets
        // PrepareAsync stop once the service is disposed or another selection replaces this one.
        var prepared = userSelection
            && ComponentType == AudioComponentType.MusicPlayer
            && _playbackSwitch is not null
            && await _playbackSwitch.PrepareAsync(
                previous, componentId, () => !_disposed && _selectionRequest == request);
        if (prepared)
            _pendingResume = new PendingPlaybackResume(
                request, componentId!, _time.GetUtcNow().AddSeconds(10d));
        // PrepareAsync may have awaited. If another selection, suspend or dispose happened
        // meanwhile, that newer call owns the state and this one stops.
        if (_disposed || _selectionRequest != request)
            return;
        if (previousId != componentId)
            ReleaseCurrentComponent();
        await TrackActivationAsync(ConnectToSelectedComponentAsync());
        // Covers the case where the component was already connected, since no later Connected
        // transition would trigger the resume.
        await ResumeSelectedPlayerAsync();
    }

    public async Task RestoreAsync(string? fallbackComponentId = null)
    {
        if (_disposed || _restoring)
            return;
        _restorationRequested = true;
        _restoring = true;
        try
        {
        var id = SelectedComponentId;
        // With nothing selected, the fallback id is used when it is selectable, else the first
        // selectable one. This path always ends here, whether or not a component was found.
        if (string.IsNullOrEmpty(id) && _allowAutomaticSelection)
        {
            var selectable = GetSelectableComponents();
            id = selectable.FirstOrDefault(item => item.Id == fallbackComponentId)?.Id
                ?? selectable.FirstOrDefault()?.Id;
            if (id is not null)
                await RestoreSelectionAsync(id);
            return;
        }

        if (id is null)
            return;
        var registration = _audioComponentRegistry.FindRegistrationById(id);
        if (registration is null || !CanSelect(registration))
        {
            // The stored id is no longer usable, so any active component is released and the state
            // drops to NotConfigured.
            if (ActiveComponent is not null || State != AudioComponentControlState.NotConfigured)
                Suspend();
            // A missing id that is still a favorite is kept, as it may register again. Otherwise
            // the first selectable component replaces it.
            if (registration is null && _allowAutomaticSelection
                && _favoriteDevicesService.FindFavoriteDeviceById(id) is null)
            {
                var selectable = GetSelectableComponents().FirstOrDefault();
                if (selectable is not null)
                    await RestoreSelectionAsync(selectable.Id);
            }
            return;
        }
        var endpoint = Endpoint(registration);
        // A reset needs the stored endpoint to differ, and either the id or MAC changed, or the
        // host name differs from the active component's. A host-name-only change therefore keeps a
        // connection already on that host.
        if (_endpoint is { } previous
            && (previous.ComponentId != endpoint.ComponentId
                || previous.Hostname != endpoint.Hostname
                || previous.MacAddress != endpoint.MacAddress)
            && (previous.ComponentId != endpoint.ComponentId
                || previous.MacAddress != endpoint.MacAddress
                || (ActiveComponent as INetworkedAudioComponent)?.Hostname != endpoint.Hostname))
        {
            await CancelActivationAsync();
            Suspend();
            _connections?.Clear(id);
        }
        _endpoint = endpoint;
        // Reconnects only when idle and the connection manager tracks no state for this id.
        // Without a connection manager the second test is always true.
        if (State == AudioComponentControlState.NotConfigured
            && _connections?.GetState(id) is null)
            await Activate();
        }
        finally { _restoring = false; }
    }

    /// <summary>
    /// Normalizes the MAC by keeping hex digits and upper-casing them, e.g. "aa:bb-0c" becomes
    /// "AABB0C", so separators and case do not count as a change.
    /// </summary>
    private static (string ComponentId, string Hostname, string MacAddress) Endpoint(
        AudioComponentRegistration registration)
        => (
            registration.Id,
            registration.HostName,
            new string((registration.MacAddress ?? string.Empty)
                .Where(Uri.IsHexDigit)
                .Select(char.ToUpperInvariant)
                .ToArray()));

    private async Task ResumeSelectedPlayerAsync()
    {
        // Several paths call this concurrently (selection end, Connected transitions). The
        // volatile read and the compare-exchange below let exactly one caller claim the pending
        // resume.
        var pending = Volatile.Read(ref _pendingResume);
        if (pending is null)
            return;
        var component = ActiveComponent;
        // A component that is not yet connected keeps the pending entry, so a later Connected
        // transition can still use it.
        if (component is not { Status: AudioComponentStatus.Connected }
            || component.Id != pending.Id)
            return;
        if (Interlocked.CompareExchange(ref _pendingResume, null, pending) != pending)
            return;
        // Re-evaluated by ResumeAsync as it proceeds. Any newer selection, timeout, disposal or
        // replaced component makes it false.
        bool StillCurrent()
            => !_disposed
               && _selectionRequest == pending.Request
               && _time.GetUtcNow() <= pending.Deadline
               && SelectedComponentId == pending.Id
               && component.Id == pending.Id
               && ReferenceEquals(ActiveComponent, component);
        if (_playbackSwitch is not null && StillCurrent())
            await _playbackSwitch.ResumeAsync(component, StillCurrent);
    }

    public async Task ReportReadFailureAsync(Exception error)
    {
        // Both values are read before Suspend, which clears the selection's active component and
        // resets the state to NotConfigured.
        var id = SelectedComponentId;
        var hadState = State == AudioComponentControlState.Connected;
        Suspend();
        if (id is not null && _connections is not null)
            await _connections.ReportConnectionFailureAsync(id, error, hadState);
    }

    /// <summary>
    /// Joins an activation still running instead of starting a second connect; a finished or absent
    /// one starts a new one.
    /// </summary>
    public Task Activate()
    {
        var task = _activationOperationTask;
        return task is null || task.IsCompleted
            ? TrackActivationAsync(ConnectToSelectedComponentAsync())
            : task;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first, so activation steps resuming after this see it and do not commit
        // a component.
        _disposed = true;
        _pendingResume = null;
        // A fresh request object invalidates any pending prepare or resume callback.
        _selectionRequest = new object();
        _notificationService.UnregisterListener(this);
        _activationCancellationTokenSource?.Cancel();
        ReleaseCurrentComponent();
    }

    public void Suspend()
    {
        var component = ActiveComponent;
        _pendingResume = null;
        // Invalidates pending selection callbacks without changing the stored selection, so a
        // later RestoreAsync or Activate can reconnect it.
        _selectionRequest = new object();
        _activationCancellationTokenSource?.Cancel();
        ReleaseCurrentComponent();
        ChangeState(component?.Id, AudioComponentControlState.NotConfigured);
        if (component is not null)
            _ = NotifySelectionAsync(component.Id, null);
    }

    private async Task NotifySelectionAsync(string? previousId, IAudioComponent? current)
    {
        // Two notifications are sent in turn: one identifying this controller instance and one
        // keyed by component type for listeners that do not know the controller.
        await _notificationService.Notify(new AudioComponentControllerSelectedComponentChangedNotification(
            this,
            previousId,
            current));
        await _notificationService.Notify(new ActiveComponentChangedNotification(
            ComponentType,
            previousId,
            current));
    }

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var activeComponent = ActiveComponent;
        if (activeComponent is null)
            return Task.CompletedTask;
        // Reference comparison ignores status changes from another instance of the same id, such
        // as a component that was already released.
        if (!ReferenceEquals(notification.AudioComponent, activeComponent))
            return Task.CompletedTask;

        // Only NotConnected and Connected change the control state. Other statuses, such as
        // Connecting, leave it as it is.
        switch (notification.NewStatus)
        {
            case AudioComponentStatus.NotConnected:
                ChangeState(activeComponent.Id, AudioComponentControlState.Disconnected, notification.Error);
                break;
            case AudioComponentStatus.Connected:
                ChangeState(activeComponent.Id, AudioComponentControlState.Connected, null);
                break;
        }
        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
    {
        var activeComponent = ActiveComponent;
        // The active component lost its registration, so it is released and both selection
        // notifications report no component. The stored selection id is left untouched.
        if (activeComponent is not null && _audioComponentRegistry.FindRegistrationById(activeComponent.Id) is null)
        {
            var removedId = activeComponent.Id;
            ReleaseCurrentComponent();
            ChangeState(removedId, AudioComponentControlState.NotConfigured);
            await _notificationService.Notify(new AudioComponentControllerSelectedComponentChangedNotification(
                this,
                removedId,
                null));
            await _notificationService.Notify(new ActiveComponentChangedNotification(
                ComponentType,
                removedId,
                null));
        }
        else if (!_disposed
                 && _restoreOnRegistryChange
                 && (_restorationRequested || !string.IsNullOrEmpty(SelectedComponentId)))
        {
            await RestoreAsync();
        }
    }

    private async Task ConnectToSelectedComponentAsync()
    {
        if (_disposed)
            return;
        var selectedComponentId = SelectedComponentId;
        // A matching active component that is connecting or connected needs no new work. Only
        // NotConnected leads to a reconnect.
        if (ActiveComponent is not null && ActiveComponent.Id == selectedComponentId
            && ActiveComponent.Status != AudioComponentStatus.NotConnected)
            return;

        if (string.IsNullOrEmpty(selectedComponentId))
        {
            Suspend();
            return;
        }

        var registration = _audioComponentRegistry.FindRegistrationById(selectedComponentId);
        // A missing or no-longer-permitted registration ends in Suspend rather than a connection
        // attempt.
        if (registration is not null && CanSelect(registration))
            await VerifyAndConnectAsync(registration);
        else
            Suspend();
    }

    private async Task VerifyAndConnectAsync(AudioComponentRegistration registration)
    {
        // Recorded before verification, so RestoreAsync compares later registrations with the
        // endpoint actually being tried.
        _endpoint = Endpoint(registration);
        if (_connectionVerifier is not null)
        {
            var selectionVersion = _selectionVersion;
            using var cancellation = new CancellationTokenSource();
            // Published so CancelActivationAsync, SelectAsync and Suspend can cancel verification;
            // the finally block clears it only if no newer source replaced it.
            _activationCancellationTokenSource = cancellation;
            ChangeState(registration.Id, AudioComponentControlState.Connecting);
            try
            {
                await _connectionVerifier.VerifyAsync(registration, cancellation.Token);
                // A verifier that ignores the token and returns normally still ends up in the
                // catch block when cancellation was requested.
                cancellation.Token.ThrowIfCancellationRequested();
                if (_disposed || selectionVersion != _selectionVersion
                    || SelectedComponentId != registration.Id)
                    return;
            }
            catch (Exception ex)
            {
                // Failures, cancellation included, count as Disconnected only while this
                // verification is still current; a superseded attempt ends silently.
                if (!_disposed && selectionVersion == _selectionVersion
                    && SelectedComponentId == registration.Id)
                    ChangeState(registration.Id, AudioComponentControlState.Disconnected, ex);
                return;
            }
            finally
            {
                if (ReferenceEquals(_activationCancellationTokenSource, cancellation))
                    _activationCancellationTokenSource = null;
            }
        }
        await ConnectAsync(registration);
    }

    private async Task ConnectAsync(AudioComponentRegistration deviceRegistration)
    {
        var activeComponent = _activeComponent;
        string? previousComponentId = activeComponent?.Id;
        if (previousComponentId is not null
            && previousComponentId == deviceRegistration.Id
            && activeComponent!.Status != AudioComponentStatus.NotConnected)
            return;

        if (previousComponentId != deviceRegistration.Id)
        {
            // The release bumps the version and returns the new value. Any selection or release
            // during AcquireAsync changes it, and the acquired component is then handed back.
            var selectionVersion = ReleaseCurrentComponent();
            activeComponent = await _audioComponentManager.AcquireAsync(deviceRegistration, AcquisitionOwner);
            bool committed;
            lock (_ownership)
            {
                committed = !_disposed && _selectionVersion == selectionVersion;
                if (committed)
                    _activeComponent = activeComponent;
            }
            if (!committed)
            {
                _audioComponentManager.Release(activeComponent.Id, AcquisitionOwner);
                return;
            }
            await NotifySelectionAsync(previousComponentId, activeComponent);
            // Notification handlers may have selected or suspended something else, in which case
            // the rest of the connect belongs to that newer operation.
            if (!ReferenceEquals(ActiveComponent, activeComponent))
                return;
        }

        // Handles AcquireAsync producing no component by reporting that nothing is configured.
        if (activeComponent is null)
        {
            ChangeState(null, AudioComponentControlState.NotConfigured);
            return;
        }

        // A component that is already connecting is left in Connecting; a later status
        // notification moves it to Connected or Disconnected.
        if (activeComponent.Status == AudioComponentStatus.Connecting)
        {
            ChangeState(deviceRegistration.Id, AudioComponentControlState.Connecting);
            return;
        }

        // A non-blank host name saved with the matching favorite overrides the component's host
        // name before the connection starts.
        if (activeComponent is INetworkedAudioComponent networked)
        {
            var favorite = _favoriteDevicesService.FindFavoriteDeviceById(networked.Id);
            if (!string.IsNullOrWhiteSpace(favorite?.HostName))
                networked.Hostname = favorite.HostName;
        }

        if (activeComponent.Status == AudioComponentStatus.Connected)
        {
            ChangeState(deviceRegistration.Id, AudioComponentControlState.Connected);
        }
        else
        {
            ChangeState(deviceRegistration.Id, AudioComponentControlState.Connecting);
            try
            {
                // The token lets CancelActivationAsync, SelectAsync or Suspend abort
                // StartConnecting; a newer source stored meanwhile is left in place.
                using var activationCancellationTokenSource = new CancellationTokenSource();
                _activationCancellationTokenSource = activationCancellationTokenSource;
                try
                {
                    await activeComponent.StartConnecting(activationCancellationTokenSource.Token);
                }
                finally
                {
                    if (ReferenceEquals(_activationCancellationTokenSource,
                                        activationCancellationTokenSource))
                        _activationCancellationTokenSource = null;
                }
            }
            catch (Exception error)
            {
                // A failed start releases the component and reports Disconnected only if it is
                // still the active one; otherwise a newer selection already replaced it.
                if (ReferenceEquals(ActiveComponent, activeComponent))
                {
                    ReleaseCurrentComponent();
                    ChangeState(deviceRegistration.Id, AudioComponentControlState.Disconnected, error);
                }
            }
        }
    }

    /// <summary>
    /// Detaches the active component and bumps the version in one locked step, then releases it
    /// outside the lock. The returned version is what ConnectAsync compares against after awaiting.
    /// </summary>
    private long ReleaseCurrentComponent()
    {
        IAudioComponent? component;
        long selectionVersion;
        lock (_ownership)
        {
            selectionVersion = ++_selectionVersion;
            component = _activeComponent;
            _activeComponent = null;
        }
        if (component is not null)
            _audioComponentManager.Release(component.Id, AcquisitionOwner);
        return selectionVersion;
    }

    /// <summary>
    /// Exposes the running activation to Activate and CancelActivationAsync, and clears it
    /// afterwards only if no newer activation replaced it.
    /// </summary>
    private async Task TrackActivationAsync(Task activationTask)
    {
        _activationOperationTask = activationTask;
        try
        {
            await activationTask;
        }
        finally
        {
            if (ReferenceEquals(_activationOperationTask, activationTask))
                _activationOperationTask = null;
        }
    }

    private void ChangeState(string? audioComponentId, AudioComponentControlState state, Exception? exception = null)
    {
        var oldState = _state;
        // A disconnect ends any pending playback resume, since that resume belongs to the
        // connection just lost.
        if (state == AudioComponentControlState.Disconnected)
            _pendingResume = null;
        if (oldState != state)
        {
            _state = state;

            // Sent only when the state actually changes, and not awaited, so callers keep running
            // synchronously.
            _notificationService.Notify(new AudioComponentControllerStateChangedNotification(
                audioComponentId,
                oldState,
                state,
                exception
            ));
        }

        // Runs on every Connected report, repeats included, so a pending resume is retried and the
        // connection details are logged each time.
        if (state == AudioComponentControlState.Connected && !string.IsNullOrWhiteSpace(audioComponentId))
        {
            _ = ResumeSelectedPlayerAsync();
            var registration = _audioComponentRegistry.FindRegistrationById(audioComponentId);
            if (registration is not null)
                _logger.LogInformation(
                    $"{ComponentType} Controller - Connected to Ecosystem: '{registration.EcosystemLabel ?? "Unknown"}', Brand: '{registration.BrandName}', Model: '{registration.ModelName}', Id: '{registration.Id}'...");
        }
    }
}
