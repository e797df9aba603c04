/*
 * Tracks connection recovery for each audio component id. It listens to controller state and
 * selection notifications, decides whether a disconnect is a network loss, and pushes a recovery
 * state to the presentation service on the dispatcher. A network loss starts a retry timer that
 * reactivates the owning controllers every three seconds. Other failures show Failed or
 * Unreachable, and a discovery search can find the favorite's MAC address, rewrite its host name
 * and reconnect. Per-id states, retry sessions, running attempts, searches and address updates
 * live in concurrent dictionaries, and Clear tears down the state, retry and search for one id.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Net.Sockets;

namespace ValsaNia.Features.ConnectionManagement.Services;

internal sealed class ConnectionManager : IConnectionManager, INotificationListner<AudioComponentControllerStateChangedNotification>, INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>
{
    /// <summary>
    /// The object's identity marks the current retry, so timer ticks and StartRetry can tell a live
    /// session from one that was replaced or removed.
    /// </summary>
    private sealed class RetrySession
    {
        public ITimer? Timer { get; set; }
    }

    private readonly IFavoriteDevicesService _favorites;
    private readonly INotificationService _notifications;
    private readonly IConnectionRecoveryPresentation _presentation;
    private readonly IDispatcherService _dispatcher;
    private readonly IUsageTelemetry _telemetry;
    private readonly IAudioComponentManager _components;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Latest recovery state per id; Show writes it, Clear removes it, and dispatcher callbacks
    /// compare references to act only on the newest value.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionRecoveryState> _states = [];
    private readonly ConcurrentDictionary<string, RetrySession> _retries = [];
    /// <summary>
    /// Used as a set: TryAdd in ConnectAsync lets only one connect attempt per id run at a time;
    /// the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _attempts = [];
    /// <summary>
    /// One discovery per id; the token source instance identifies the search, so IsCurrentSearch
    /// can reject stale continuations.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _searches = [];
    /// <summary>
    /// Present while ApplyDeviceAddressChangeAsync runs, so the state notifications caused by
    /// cancelling and restarting controllers are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _addressUpdates = [];
    private readonly TimeProvider _time;
    private readonly ILogger<ConnectionManager> _logger;
    /// <summary>
    /// Volatile because timer callbacks and awaited continuations read it off the thread that
    /// toggles it.
    /// </summary>
    private volatile bool _active;
    private bool _disposed;
    /// <summary>
    /// Separates the first activation, made by the constructor, from later re-activations that must
    /// resync with controllers.
    /// </summary>
    private bool _hasActivated;

    public ConnectionManager(
        IFavoriteDevicesService favorites,
        INotificationService notifications,
        IConnectionRecoveryPresentation presentation,
        IDispatcherService dispatcher,
        IUsageTelemetry telemetry,
        IAudioComponentManager components,
        IServiceProvider services,
        TimeProvider? timeProvider = null,
        ILogger<ConnectionManager>? logger = null)
    {
        _favorites = favorites;
        _notifications = notifications;
        _presentation = presentation;
        _dispatcher = dispatcher;
        _telemetry = telemetry;
        _components = components;
        _services = services;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<ConnectionManager>.Instance;
        // Activating here means a new instance receives notifications at once.
        Activate();
    }

    public void Activate()
    {
        // Returning when already active keeps the listener from being registered twice, and a
        // disposed instance cannot be revived.
        if (_active || _disposed) return;

        _active = true;
        _notifications.RegisterListener(this);

        if (_hasActivated)
        {
            // Controllers still busy before the page left must recover after it returns.
            foreach (AudioComponentType role in Enum.GetValues<AudioComponentType>())
            {
                // Throws if a role has no keyed controller registered.
                IAudioComponentController controller = _services.GetRequiredKeyedService<IAudioComponentController>(role);
                string? selected = controller.SelectedComponentId;
                // A synthetic Connecting-to-current transition lets HandleNotification rebuild the
                // state: Connected clears, Connecting shows Connecting, and Disconnected with no
                // error shows Failed or Unreachable.
                if (!string.IsNullOrEmpty(selected) && controller.State != AudioComponentControlState.NotConfigured)
                    _ = HandleNotification(new AudioComponentControllerStateChangedNotification(selected, AudioComponentControlState.Connecting, controller.State, null));
            }
        }

        _hasActivated = true;
    }

    public void Deactivate()
    {
        // The flag drops first, so the Show calls still pending on other threads do nothing while
        // entries are cleared.
        _active = false;
        _notifications.UnregisterListener(this);
        // Distinct avoids clearing an id twice when it has, for example, both a state and a retry.
        foreach (string id in _states.Keys.Concat(_retries.Keys).Concat(_searches.Keys).Distinct()) Clear(id);
    }

    public ConnectionRecoveryState? GetState(string componentId) => _states.GetValueOrDefault(componentId);

    public void Reconnect(string componentId) => _ = ReconnectAsync(componentId);

    public async Task ReconnectAsync(string componentId)
    {
        if (!_active) return;
        _telemetry.Track("connection-recovery", "reconnect-requested");
        // Stopping the retry first also means a failure of this manual attempt is reported,
        // because ConnectAsync reports only when no retry session exists.
        StopRetry(componentId);
        CancelSearch(componentId);
        await ConnectAsync(componentId);
    }

    /// <summary>
    /// Several roles may resolve to the same controller instance, so Distinct keeps each controller
    /// once before filtering by ownership.
    /// </summary>
    private IAudioComponentController[] Controllers(string id) => [.. Enum.GetValues<AudioComponentType>()
        .Select(role => _services.GetRequiredKeyedService<IAudioComponentController>(role))
        .Distinct()
        .Where(controller => OwnsSelection(controller, id))];

    /// <summary>
    /// A controller owns the id if it selected it, or, with nothing selected, if its active
    /// component has that id.
    /// </summary>
    private static bool OwnsSelection(IAudioComponentController controller, string id) =>
        controller.SelectedComponentId == id
        || (controller.SelectedComponentId is null
            && controller.ActiveComponent?.Id == id);

    private IAudioComponent? Component(string id) => _components.ActiveComponents.FirstOrDefault(item => item.Id == id);

    public Task HandleNotification(AudioComponentControllerStateChangedNotification notification)
    {
        string? id = notification.AudioComponentId;
        // Notifications raised while an address change is applied are ignored entirely.
        if (!_active || id is null || _addressUpdates.ContainsKey(id)) return Task.CompletedTask;

        if (notification.NewState == AudioComponentControlState.Connected)
        {
            // Only a running retry marks an automatic restore; a normal connect just clears.
            if (_retries.ContainsKey(id)) _telemetry.Track("connection-recovery", "connection-restored", null, "automatic");
            Clear(id);
            return Task.CompletedTask;
        }

        // While a search runs, discovery drives the state, and only Connected above ends it early.
        if (_searches.ContainsKey(id)) return Task.CompletedTask;

        if (notification.NewState == AudioComponentControlState.NotConfigured)
        {
            // The state is kept while any other owning controller is still configured.
            if (!Controllers(id).Any(controller => controller.State is not AudioComponentControlState.NotConfigured)) Clear(id);
            return Task.CompletedTask;
        }

        IAudioComponent? component = Component(id);
        FavoriteDevice? favorite = _favorites.FindFavoriteDeviceById(id);
        // Recovery continues only for a networked component, or when no component is active but
        // the favorite has a host name. A non-networked active component, or no component and no
        // host, clears the state.
        if (component is not INetworkedAudioComponent && (component is not null || favorite?.HostName is null))
        {
            Clear(id);
            return Task.CompletedTask;
        }

        if (notification.NewState == AudioComponentControlState.Connecting)
        {
            // During a retry, Reconnecting stays visible instead of flickering to Connecting on
            // each attempt.
            if (!_retries.ContainsKey(id)) Show(id, ConnectionRecoveryPhase.Connecting);
        }
        else if (notification.NewState == AudioComponentControlState.Disconnected)
        {
            // Start or keep retrying after an outage. Intentional disconnects (auto-off,
            // switching Receiver ↔ Server, manual stop) carry no network error and must not
            // be mistaken for network loss — only a SocketException / HttpRequestException
            // in the failure chain counts.
            if ((_retries.ContainsKey(id) || notification.OldState == AudioComponentControlState.Connected) &&
                (notification.Error is not null && IsNetworkError(notification.Error)))
                StartRetry(id);
            else if (notification.Error is not OperationCanceledException)
            {
                // Example: Connecting to Disconnected with a SocketException and no retry lands
                // here. A null error also lands here, and only a cancellation leaves the state
                // untouched.
                StopRetry(id);
                // Unreachable is used when a MAC address is stored, which StartDiscoveryAsync
                // needs to search; without one the phase is Failed.
                Show(id, string.IsNullOrWhiteSpace(favorite?.MacAddress)
                    ? ConnectionRecoveryPhase.Failed : ConnectionRecoveryPhase.Unreachable);
            }
        }

        return Task.CompletedTask;
    }

    public Task HandleNotification(AudioComponentControllerSelectedComponentChangedNotification notification)
    {
        string? previous = notification.PreviousAudioComponentId;
        // When a selection moves away, the old id is cleared unless another controller still holds
        // it configured.
        if (previous is not null && !Controllers(previous).Any(controller => controller.State is not AudioComponentControlState.NotConfigured))
            Clear(previous);
        return Task.CompletedTask;
    }

    /// <summary>
    /// wasConnected becomes the old state. With true, a network error can start a retry; with
    /// false, it starts one only if a retry already exists.
    /// </summary>
    public Task ReportConnectionFailureAsync(string componentId, Exception error, bool wasConnected) =>
        HandleNotification(new AudioComponentControllerStateChangedNotification(componentId, wasConnected
            ? AudioComponentControlState.Connected : AudioComponentControlState.Connecting,
            AudioComponentControlState.Disconnected, error));

    private void StartRetry(string id)
    {
        // Registering the session before creating the timer lets its first tick, three seconds
        // later, find itself current.
        StopRetry(id);
        Show(id, ConnectionRecoveryPhase.Reconnecting);
        var session = new RetrySession();
        _retries[id] = session;
        session.Timer = _time.CreateTimer(_ => _ = RetryAsync(id, session), null,
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        // If a concurrent StartRetry or StopRetry replaced the session meanwhile, the timer just
        // created is orphaned and is disposed.
        if (!_retries.TryGetValue(id, out var registered) || !ReferenceEquals(registered, session))
            session.Timer.Dispose();
    }

    private async Task RetryAsync(string id, RetrySession session)
    {
        // Ticks from a stopped or replaced session return without connecting.
        if (!_active || !_retries.TryGetValue(id, out var current) || !ReferenceEquals(current, session)) return;
        await ConnectAsync(id);
    }

    private async Task ConnectAsync(string id)
    {
        // A second caller for the same id returns at once while an attempt is still running.
        if (!_active || !_attempts.TryAdd(id, 0)) return;
        try
        {
            IAudioComponentController[] controllers = Controllers(id);
            // No controller owns the id any more, so there is nothing to reconnect.
            if (controllers.Length == 0)
            {
                Clear(id);
                return;
            }

            foreach (IAudioComponentController controller in controllers)
                if (_active && OwnsSelection(controller, id)) await controller.Activate();
        }
        catch (Exception exception)
        {
            // While a retry session exists, its timer keeps trying, so the failure is not
            // reported. Otherwise it is reported as a failure from Connecting, which skips the
            // retry path and shows Failed or Unreachable.
            if (!_retries.ContainsKey(id)) await ReportConnectionFailureAsync(id, exception, false);
        }
        finally { _attempts.TryRemove(id, out _); }
    }

    public async Task<bool> ApplyDeviceAddressChangeAsync(string componentId, string newIpAddress)
    {
        // The marker is set after the retry stops, so the notifications caused by cancelling and
        // updating are skipped.
        StopRetry(componentId);
        _addressUpdates[componentId] = 0;
        try
        {
            IAudioComponentController[] controllers = Controllers(componentId);
            IAudioComponent? current = Component(componentId);
            // The address is applied with a restart if the component or any owning controller was
            // mid-connect.
            bool restart = current?.Status == AudioComponentStatus.Connecting
                || controllers.Any(controller => controller.State == AudioComponentControlState.Connecting);
            await Task.WhenAll(controllers.Select(controller => controller.CancelActivationAsync()));
            bool success = await _components.UpdateNetworkAddressAsync(componentId, newIpAddress, restart);
            // Only a failed update that wanted a restart, with owners present, falls through to
            // reactivate the controllers directly; that path returns true.
            if (success || !restart || controllers.Length == 0) return success;
            await Task.WhenAll(controllers.Select(controller => controller.Activate()));
            return true;
        }
        finally
        {
            _addressUpdates.TryRemove(componentId, out _);
            // A successful reconnect during the update leaves no recovery state behind.
            if (Component(componentId)?.Status == AudioComponentStatus.Connected) Clear(componentId);
        }
    }

    public async Task StartDiscoveryAsync(string componentId)
    {
        // Nothing is searched when inactive, when no controller owns the id, or when it is already
        // connected.
        if (!_active || Controllers(componentId).Length == 0 || Component(componentId)?.Status == AudioComponentStatus.Connected)
            return;
        // The ten-second timeout cancels the whole search; the outer finally disposes the source
        // after the inner finally has released the search entry.
        CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(10));
        try
        {
        // Only one search per id may run; a duplicate call returns and its unused source is
        // disposed.
        if (!_searches.TryAdd(componentId, cancellation)) return;
        StopRetry(componentId);
        _telemetry.Track("connection-recovery", "discovery-requested");
        FavoriteDevice? favorite = _favorites.FindFavoriteDeviceById(componentId);
        string? oldHost = favorite?.HostName;
        // Discovery runs only for a 12-digit MAC; otherwise nothing is found and NotFound is
        // shown.
        string mac = NormalizeMac(favorite?.MacAddress);
        try
        {
            Show(componentId, ConnectionRecoveryPhase.Searching);
            await Task.WhenAll(Controllers(componentId).Select(controller => controller.CancelActivationAsync()));
            // Only the discovery services of active features whose provider id matches the
            // favorite's provider are queried.
            IAudioComponentDiscoveryService[] discoveries = _services
                .GetRequiredService<IFeatureManager>()
                .GetAllActiveFeatures()
                .OfType<IProvideAudioComponents>()
                .Where(provider => provider.ProviderId == favorite?.Provider)
                .OfType<IProvideDiscoveryServices>()
                .SelectMany(provider => provider.GetAllAudioComponentDiscoveryServices())
                .Distinct()
                .ToArray();
            ConcurrentBag<AudioComponentRegistration> found = [];
            if (mac.Length == 12)
                await Task.WhenAll(discoveries.Select(service => SearchAsync(service, favorite!.Provider, mac, found, cancellation.Token)));
            // Clear, Deactivate or the timeout may have ended this search during the awaits.
            if (!IsCurrentSearch(componentId, cancellation)) return;
            AudioComponentRegistration? discovered = found.FirstOrDefault();
            if (discovered is null)
            {
                Show(componentId, ConnectionRecoveryPhase.NotFound);
                return;
            }

            // Notification callbacks are asynchronous. Marshal the final address transaction
            // back to the UI thread, then recheck the selection, favorite and deletion.
            await _dispatcher.InvokeAsync(async () =>
            {
                if (!IsCurrentSearch(componentId, cancellation)) return;
                FavoriteDevice? currentFavorite = _favorites.FindFavoriteDeviceById(componentId);
                // The favorite must be unchanged in host, provider and MAC since the search began;
                // otherwise the found address is not applied.
                if (Controllers(componentId).Length == 0 || currentFavorite is null
                    || currentFavorite.HostName != oldHost || currentFavorite.Provider != favorite!.Provider
                    || NormalizeMac(currentFavorite.MacAddress) != mac)
                {
                    Clear(componentId);
                    return;
                }

                // The new host is saved to the favorite first, then applied to the live component.
                currentFavorite.HostName = discovered.HostName;
                _favorites.UpdateFavoriteDevice(currentFavorite);
                await ApplyDeviceAddressChangeAsync(componentId, discovered.HostName);
                if (!IsCurrentSearch(componentId, cancellation)) return;

                Show(componentId, ConnectionRecoveryPhase.Found, oldHost, discovered.HostName);
                // Removing only this search's entry lets later notifications from the reconnect
                // pass the search check and be handled normally.
                _searches.TryRemove(new KeyValuePair<string, CancellationTokenSource>(componentId, cancellation));
                await ConnectAsync(componentId);
                if (Component(componentId)?.Status == AudioComponentStatus.Connected) Clear(componentId);
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A timeout shows NotFound only if this search has not been cleared or replaced.
            if (IsCurrentSearch(componentId, cancellation))
                Show(componentId, ConnectionRecoveryPhase.NotFound);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Device recovery failed for {ComponentId}.", componentId);
            if (IsCurrentSearch(componentId, cancellation))
                Show(componentId, ConnectionRecoveryPhase.NotFound);
        }
        finally
        {
            // The key-value overload removes the entry only while it still maps to this token
            // source, so a newer search is not dropped.
            _searches.TryRemove(new KeyValuePair<string, CancellationTokenSource>(componentId, cancellation));
        }
        }
        finally { cancellation.Dispose(); }
    }

    private bool IsCurrentSearch(string componentId, CancellationTokenSource cancellation) =>
        _active && _searches.TryGetValue(componentId, out CancellationTokenSource? current)
        && ReferenceEquals(current, cancellation);

    private async Task SearchAsync(IAudioComponentDiscoveryService service, string provider, string mac,
        ConcurrentBag<AudioComponentRegistration> found, CancellationToken token)
    {
        try
        {
            await service.StartNewDiscoveryAsync(
                (_, registration) =>
                {
                    // Callbacks arriving after cancellation are ignored, and only registrations
                    // with the same provider, MAC and a host name are kept.
                    if (!token.IsCancellationRequested && registration.Provider.ProviderId == provider
                        && NormalizeMac(registration.MacAddress) == mac
                        && !string.IsNullOrWhiteSpace(registration.HostName))
                        found.Add(registration);
                }, _ => { }, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Each service's failure is logged and swallowed, so Task.WhenAll over all services
            // never faults and other services keep searching.
            _logger.LogWarning(exception, "Recovery discovery failed in {DiscoveryService}.", service.GetType().Name);
        }
    }

    /// <summary>
    /// Keeps hex digits in upper case: "00:1a:2B:3c-4d.5e" becomes "001A2B3C4D5E", 12 characters;
    /// null becomes "".
    /// </summary>
    private static string NormalizeMac(string? value) =>
        new(value?.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray() ?? []);

    private void Show(string id, ConnectionRecoveryPhase phase,
        string? previousHost = null, string? newHost = null)
    {
        if (!_active) return;
        IAudioComponent? component = Component(id);
        FavoriteDevice? favorite = _favorites.FindFavoriteDeviceById(id);
        // The host shown is the given previous host, else the favorite's host name, else the
        // component's host name, else "".
        ConnectionRecoveryState state = new(id, favorite?.DisplayName ?? id,
            previousHost ?? favorite?.HostName ?? (component as INetworkedAudioComponent)?.Hostname ?? "",
            phase, newHost);
        _states[id] = state;
        // Publish after GetState can return the new value. A worker-thread update may
        // overlap with clearing on the UI thread; re-check both points on that thread.
        _dispatcher.Invoke(() =>
        {
            // Only the newest state is shown; a later Show or a Clear makes this callback do
            // nothing.
            if (_active && GetState(id) is ConnectionRecoveryState current
                && ReferenceEquals(current, state)) _presentation.ShowRecovery(component, state);
        });
    }

    public void Clear(string componentId)
    {
        StopRetry(componentId);
        CancelSearch(componentId);
        _states.TryRemove(componentId, out _);
        // The presentation is cleared only if no new state was stored after the removal.
        _dispatcher.Invoke(() => { if (!_states.ContainsKey(componentId)) _presentation.ClearRecovery(componentId); });
    }

    private void CancelSearch(string id)
    {
        if (!_searches.TryRemove(id, out var search)) return;
        try { search.Cancel(); }
        catch (ObjectDisposedException) { /* The search completed and disposed its token source. */ }
    }

    private void StopRetry(string id)
    {
        // Disposing the timer stops further ticks; ticks already running are turned away by
        // RetryAsync's reference check.
        if (_retries.TryRemove(id, out var session)) session.Timer?.Dispose();
    }

    // Match only network/connectivity failures — deliberate disconnects (auto-off, user action)
    // deliberately never flow here with an error.
    // AudioComponentConnectionLostException carries the cause as InnerException and
    // is matched by type before the message scan.
    internal static bool IsNetworkError(Exception exception)
    {
        // Walks the InnerException chain, so a wrapped socket or HTTP failure still counts.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException or HttpRequestException or AudioComponentConnectionLostException
                    or TimeoutException)
                return true;
            // Covers timeouts that surface as a cancellation wrapping a TimeoutException.
            if (current is TaskCanceledException { InnerException: TimeoutException })
                return true;
            // Message text is lower-cased, so "No such host is known" matches "no such host".
            string message = current.Message.ToLowerInvariant();
            if ((message.Contains("host") && (message.Contains("not found") || message.Contains("unreachable")))
                || message.Contains("connection refused") || message.Contains("network") && message.Contains("unreachable")
                || message.Contains("no such host") || message.Contains("dns") || message.Contains("timed out"))
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Setting the flag before Deactivate makes Dispose idempotent and stops Activate from
        // running again.
        if (_disposed) return;
        _disposed = true;
        Deactivate();
    }
}
