/*
 * Keeps the media browser's device lists in step with notifications about component status,
 * registry changes and favourites being added or removed. A registry update works out which
 * registration ids are visible, removes devices that have dropped out of that set, tries to add
 * each visible registration, and then redecodes icons. Adding a device acquires its component,
 * checks it for browse and local playback capabilities, builds a device view model, inserts it
 * through the dispatcher and connects it if it is not connected yet. Removing a device updates the
 * lists, the derived properties and the selection through the dispatcher, and only then releases
 * the device from the session. Dispose cancels and disposes every token source, stops listening
 * for notifications and disposes the session.
 */
using System.ComponentModel;
using System.IO;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
/// ViewModel that manages the Media Browser window's browsing session devices.
/// </summary>
internal partial class MediaBrowserWindowViewModel<TImage, TBrush> :
    BaseViewModel,
    IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
    /// <summary>
    /// Returns the ids of active components that are Connected, not excluded, and expose a browse
    /// capability. For example, if A is connected with browse, B is connected but excluded, and C
    /// has browse but is NotConnected, the result is {A}.
    /// </summary>
    private HashSet<string> GetIncludedDeviceIdsWithBrowseCapability()
    {
        var excludedIds = GetExcludedDeviceIds();
        return [.. _audioComponentManager.ActiveComponents
            .Where(c =>
                c.Status == AudioComponentStatus.Connected &&
                !excludedIds.Contains(c.Id) &&
                _capabilitiesProvider.GetCapabilitiesFor(c).FindCapability<IBrowseCapability>() is not null)
            .Select(c => c.Id)];
    }

    /// <summary>
    /// Same filter as the browse version, but it requires a search capability instead.
    /// </summary>
    private HashSet<string> GetIncludedDeviceIdsWithSearchCapability()
    {
        var excludedIds = GetExcludedDeviceIds();
        return [.. _audioComponentManager.ActiveComponents
            .Where(c =>
                c.Status == AudioComponentStatus.Connected &&
                !excludedIds.Contains(c.Id) &&
                _capabilitiesProvider.GetCapabilitiesFor(c).FindCapability<ISearchCapability>() is not null)
            .Select(c => c.Id)];
    }

    private void SetDevicesBusyState(ISet<string> deviceIds, bool isBusy)
    {
        // An empty set returns early, so nothing is dispatched.
        if (deviceIds.Count == 0)
        {
            return;
        }

        // Only SessionDevices is scanned, which covers a device that is also in
        // LocalPlaybackDevices because both lists hold the same instance.
        _dispatcherService.Invoke(() =>
        {
            foreach (var d in SessionDevices)
            {
                if (deviceIds.Contains(d.Id)) d.IsBusy = isBusy;
            }
        });
    }

    /// <summary>
    /// Updates the first matching view model, from SessionDevices and then LocalPlaybackDevices;
    /// one update covers both lists because a device in both is a single shared instance.
    /// </summary>
    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        // Focus on session devices and local playback devices
        var deviceVm = SessionDevices.FirstOrDefault(d => d.Id == notification.AudioComponent.Id)
            ?? LocalPlaybackDevices.FirstOrDefault(d => d.Id == notification.AudioComponent.Id);

        if (deviceVm is not null)
        {
            deviceVm.Status = notification.NewStatus;
        }

        // File browser entries that belong to the component, matched by ordinal id, get the same
        // status.
        foreach (var entry in FileBrowserEntries.Where(entry =>
            string.Equals(entry.AudioComponentId, notification.AudioComponent.Id, StringComparison.Ordinal)))
        {
            entry.ConnectionStatus = notification.NewStatus;
        }

        return Task.CompletedTask;
    }

    // The same rule the session uses when it lists devices.
    private bool RegistrationIsVisible(AudioComponentRegistration registration) =>
        _deviceControlEntitlementService.CanControl(registration.Id);

    public async Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
    {
        // React to add/remove when the user enables/disables a component from Settings.
        var currentRegistrations = _audioComponentRegistry.GetAllRegistrations();
        // The visible ids use ordinal comparison and pass the same entitlement check as
        // RegistrationIsVisible.
        var currentIds = currentRegistrations
            .Where(RegistrationIsVisible)
            .Select(r => r.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Distinct is needed because one device can sit in both lists. ToList takes a snapshot
        // first, because removal changes the collections being enumerated.
        foreach (var removedId in SessionDevices.Concat(LocalPlaybackDevices)
            .Select(d => d.Id)
            .Distinct(StringComparer.Ordinal)
            .Where(id => !currentIds.Contains(id))
            .ToList())
        {
            RemoveSessionDeviceForRegistration(removedId);
        }

        // Already present devices stay in this list; AddSessionDeviceForRegistrationAsync skips
        // them, so only new registrations acquire a component.
        var regsToAdd = currentRegistrations
            .Where(r => currentIds.Contains(r.Id))
            .ToList();

        foreach (var r in regsToAdd)
        {
            // Each add is awaited in turn, so acquisition and connection of one registration
            // finish before the next starts.
            await AddSessionDeviceForRegistrationAsync(r).ConfigureAwait(false);
        }

        // Icons are refreshed from all registrations, not only the visible ones.
        RefreshRegistrationIcons(currentRegistrations);
    }

    private void RefreshRegistrationIcons(IReadOnlyCollection<AudioComponentRegistration> registrations)
    {
        // ToDictionary throws if two registrations share an id.
        var registrationsById = registrations.ToDictionary(registration => registration.Id);
        // Devices, device tree nodes and file browser entries are updated in one dispatcher call,
        // and each object gets its own decoded image.
        _dispatcherService.Invoke(() =>
        {
            foreach (var device in SessionDevices.Concat(LocalPlaybackDevices))
            {
                if (registrationsById.TryGetValue(device.Id, out var registration))
                {
                    device.RegistrationIcon = _ui.DecodeImage(registration.Icon);
                }
            }

            // Only nodes of kind Device carry a component id to match against.
            foreach (var node in NavTreeNodes.Where(node => node.Kind == MediaBrowserNavNodeKind.Device))
            {
                if (node.AudioComponentId is not null && registrationsById.TryGetValue(node.AudioComponentId, out var registration))
                {
                    node.RegistrationIcon = _ui.DecodeImage(registration.Icon);
                }
            }

            foreach (var entry in FileBrowserEntries)
            {
                if (entry.AudioComponentId is not null && registrationsById.TryGetValue(entry.AudioComponentId, out var registration))
                {
                    entry.RegistrationIcon = _ui.DecodeImage(registration.Icon);
                }
            }
        });
    }

    private async Task AddSessionDeviceForRegistrationAsync(AudioComponentRegistration registration)
    {
        // Returns early if the id is already in either list, which keeps a repeated registry
        // update from adding a duplicate.
        if (SessionDevices.Any(d => d.Id == registration.Id) ||
            LocalPlaybackDevices.Any(d => d.Id == registration.Id))
        {
            return;
        }

        IAudioComponent component;
        // If acquisition fails, the registration is skipped and no device is added.
        try { component = await AcquireForBrowsingAsync(registration); }
        catch (Exception) { return; }

        var caps = _capabilitiesProvider.GetCapabilitiesFor(component);
        var browseCapability = caps.FindCapability<IBrowseCapability>();
        var localPlaybackCapability = caps.FindCapability<ILocalFilePlaybackCapability>();
        // A component with neither capability is released at once, so the session does not keep
        // it; any exception from the release is ignored.
        if (browseCapability is null && localPlaybackCapability is null)
        {
            try { _deviceSession.Release(component.Id); } catch { }
            return;
        }

        // The view model is built off the dispatcher; only the changes to the collections run
        // inside it.
        var deviceVm = _ui.CreateDevice();
        deviceVm.Id = component.Id;
        deviceVm.DisplayName = registration.DisplayName;
        deviceVm.Brand = registration.BrandName;
        deviceVm.ProductName = registration.ModelName;
        deviceVm.RegistrationIcon = _ui.DecodeImage(registration.Icon);
        deviceVm.Status = component.Status;
        WireDevice(deviceVm);

        _dispatcherService.Invoke(() =>
        {
            // With browse, the device goes into SessionDevices and the nav tree; with local
            // playback, it goes into the local list. A component with both capabilities ends up in
            // both lists as the same instance.
            if (browseCapability is not null)
            {
                SessionDevices.Add(deviceVm);
                AddDeviceTreeNode(deviceVm);
            }
            if (localPlaybackCapability is not null)
            {
                AddLocalPlaybackDevice(deviceVm);
            }
            // HasSessionDevices depends only on SessionDevices, so a device with playback only
            // leaves it unchanged.
            HasSessionDevices = SessionDevices.Count > 0;
        });

        // Only NotConnected components are connected here, using the session token, or
        // CancellationToken.None when there is no session source.
        if (component.Status == AudioComponentStatus.NotConnected)
        {
            await ConnectComponentAsync(component, _sessionCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
    }

    private void RemoveSessionDeviceForRegistration(string registrationId)
    {
        var deviceVm = SessionDevices.FirstOrDefault(d => d.Id == registrationId)
            ?? LocalPlaybackDevices.FirstOrDefault(d => d.Id == registrationId);
        // An id found in neither list returns before Release, so nothing is released for it.
        if (deviceVm is null)
        {
            return;
        }

        _dispatcherService.Invoke(() =>
        {
            // The device is removed from both lists because it may be in either or both.
            SessionDevices.Remove(deviceVm);
            LocalPlaybackDevices.Remove(deviceVm);
            RemoveDeviceTreeNode(deviceVm.Id);
            HasSessionDevices = SessionDevices.Count > 0;
            // These properties depend on LocalPlaybackDevices, so they are raised by hand after
            // the removal.
            OnPropertyChanged(nameof(HasLocalPlaybackDevices));
            OnPropertyChanged(nameof(ShowLocalStreamingControls));
            OnPropertyChanged(nameof(CanPlaySelectedContentItem));
            // If the removed device was selected, the selection moves to the first remaining
            // playback device, or to null when none is left.
            if (ReferenceEquals(SelectedLocalPlaybackDevice, deviceVm))
            {
                SelectedLocalPlaybackDevice = LocalPlaybackDevices.FirstOrDefault();
            }

            // The message appears only when a playable entry is selected and no playback device
            // remains.
            if (SelectedFileBrowserEntry?.CanPlay == true && LocalPlaybackDevices.Count == 0)
            {
                LocalPlaybackStatusText = "No compatible playback device is available.";
            }
            _ui.InvalidateCommands();
        });

        // The release happens after the UI update, outside the dispatcher call.
        _deviceSession.Release(registrationId);
    }

    /// <summary>
    /// Follows the same add path as a registry update, but the display name, brand and product come
    /// from the favourite record.
    /// </summary>
    public async Task HandleNotification(FavoriteDeviceAddedNotification notification)
    {
        if (SessionDevices.Any(d => d.Id == notification.DeviceId) ||
            LocalPlaybackDevices.Any(d => d.Id == notification.DeviceId))
        {
            return;
        }

        // Returns without changes if the favourite can no longer be found.
        var favorite = _favoriteDevicesService.GetFavoriteDevices()
            .FirstOrDefault(f => f.Id == notification.DeviceId);
        if (favorite is null)
        {
            return;
        }

        // A registration is required, both to acquire the component and to supply its icon.
        var registration = _audioComponentRegistry.FindRegistrationById(favorite.Id);
        if (registration is null)
        {
            return;
        }

        IAudioComponent component;
        try { component = await AcquireForBrowsingAsync(registration); }
        catch (Exception) { return; }

        var caps = _capabilitiesProvider.GetCapabilitiesFor(component);
        var browseCapability = caps.FindCapability<IBrowseCapability>();
        var localPlaybackCapability = caps.FindCapability<ILocalFilePlaybackCapability>();
        if (browseCapability is null && localPlaybackCapability is null)
        {
            _deviceSession.Release(component.Id);
            return;
        }

        var deviceVm = _ui.CreateDevice();
        deviceVm.Id = component.Id;
        deviceVm.DisplayName = favorite.DisplayName;
        deviceVm.Brand = favorite.Brand;
        deviceVm.ProductName = favorite.ProductName;
        deviceVm.RegistrationIcon = _ui.DecodeImage(registration.Icon);
        deviceVm.Status = component.Status;
        WireDevice(deviceVm);

        _dispatcherService.Invoke(() =>
        {
            if (browseCapability is not null)
            {
                SessionDevices.Add(deviceVm);
                AddDeviceTreeNode(deviceVm);
            }
            if (localPlaybackCapability is not null)
            {
                AddLocalPlaybackDevice(deviceVm);
            }
            HasSessionDevices = SessionDevices.Count > 0;
        });

        if (component.Status == AudioComponentStatus.NotConnected)
        {
            // A stored host name is copied onto a networked component before it connects, but only
            // if that name is non-empty.
            if (component is INetworkedAudioComponent networked && !string.IsNullOrEmpty(favorite.HostName))
            {
                networked.Hostname = favorite.HostName;
            }
            await ConnectComponentAsync(component, _sessionCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the same removal steps as RemoveSessionDeviceForRegistration, then releases the id
    /// given in the notification.
    /// </summary>
    public Task HandleNotification(FavoriteDeviceRemovedNotification notification)
    {
        var deviceVm = SessionDevices.FirstOrDefault(d => d.Id == notification.DeviceId)
            ?? LocalPlaybackDevices.FirstOrDefault(d => d.Id == notification.DeviceId);
        if (deviceVm is null)
        {
            return Task.CompletedTask;
        }

        _dispatcherService.Invoke(() =>
        {
            SessionDevices.Remove(deviceVm);
            LocalPlaybackDevices.Remove(deviceVm);
            RemoveDeviceTreeNode(deviceVm.Id);
            HasSessionDevices = SessionDevices.Count > 0;
            OnPropertyChanged(nameof(HasLocalPlaybackDevices));
            OnPropertyChanged(nameof(ShowLocalStreamingControls));
            OnPropertyChanged(nameof(CanPlaySelectedContentItem));
            if (ReferenceEquals(SelectedLocalPlaybackDevice, deviceVm))
            {
                SelectedLocalPlaybackDevice = LocalPlaybackDevices.FirstOrDefault();
            }

            if (SelectedFileBrowserEntry?.CanPlay == true && LocalPlaybackDevices.Count == 0)
            {
                LocalPlaybackStatusText = "No compatible playback device is available.";
            }
            _ui.InvalidateCommands();
        });
        _deviceSession.Release(notification.DeviceId);

        return Task.CompletedTask;
    }

    private void OnSearchDebounceElapsed()
    {
        // Stopping the timer makes each debounce period trigger a single search; that search is
        // started and not awaited.
        _debounceTimer.Stop();
        _ = ExecuteSearchAsync();
    }

    public void Dispose()
    {
        // The _disposed flag makes every call after the first do nothing.
        if (_disposed) return;
        _disposed = true;

        // Each source is cancelled before it is disposed, so running operations see the
        // cancellation.
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();

        _browseCts?.Cancel();
        _browseCts?.Dispose();

        _searchCts?.Cancel();
        _searchCts?.Dispose();

        _debounceTimer.Dispose();
        _fileBrowserCts?.Cancel();
        _fileBrowserCts?.Dispose();
        // Unregistering stops further notifications from reaching the disposed instance.
        _notificationService.UnregisterListener(this);
        _deviceSession.Dispose();
    }

    /// <summary>
    /// Holds a file browser location; a null Path is the home location.
    /// </summary>
    private sealed record FileBrowserLocation(string? Path)
    {
        /// <summary>
        /// The cast picks the Path constructor over the record's copy constructor, which a bare
        /// null would make ambiguous.
        /// </summary>
        public static FileBrowserLocation Home { get; } = new((string?)null);
    }
}
