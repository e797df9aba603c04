/*
 * Holds view models for navigation entries and grouped search results, and the part of the media
 * browser window view model that handles favorite-device notifications and disposal. When a
 * favorite is added, it is looked up, its component is acquired under AcquisitionOwner and kept
 * only if it offers browsing or local file playback. The component's id then goes into
 * _acquiredComponentIds, and it is shown in the UI collections on the dispatcher and connected if
 * offline. Removal undoes the UI changes and releases the component if its id was recorded.
 * Dispose cancels the token sources and releases every recorded id.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Controls;
using ValsaNia.Controls.General;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using Serilog;

namespace ValsaNia.Features.MediaBrowser.UI;

internal class NavigationItemViewModel : BaseViewModel, INavigationListItem
{
    public bool IsHeader { get; init; }
    public NavigationCategory Category { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
}

/// <summary>
/// Count and CountLabel are derived from Items, so change notifications for both are raised by hand
/// whenever the collection changes.
/// </summary>
internal class SearchResultGroupViewModel : INotifyPropertyChanged
{
    public string Header { get; }
    public string Icon { get; }
    public ObservableCollection<SearchResultItemViewModel> Items { get; }

    public int Count => Items.Count;
    public string CountLabel
    {
        get
        {
            // Example: Header "Tracks" gives "1 track" for one item and "3 tracks" or "0 tracks"
            // otherwise; only a single trailing "s" is dropped, and only when Count is 1.
            var noun = Header.ToLowerInvariant();
            if (Count == 1 && noun.EndsWith("s")) noun = noun[..^1];
            return $"{Count} {noun}";
        }
    }

    public SearchResultGroupViewModel(string header, string icon, IList<SearchResultItemViewModel> items)
    {
        Header = header;
        Icon = icon;
        // The items are copied into a new collection, so later edits to the passed list do not
        // reach Items.
        Items = new ObservableCollection<SearchResultItemViewModel>(items);
        Items.CollectionChanged += (_, _) => RaiseCountChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public void RaiseCountChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountLabel)));
    }
}

internal class SearchResultItemViewModel
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string ImageUrl { get; init; }
    public string SourceDeviceName { get; init; } = string.Empty;
    public string SourcePlatform { get; init; } = string.Empty;
    public string SubtitleText
    {
        get
        {
            // Example: Artist "A" and Album "B" give "A • B"; with only one set, that value alone;
            // with neither, an empty string.
            if (!string.IsNullOrEmpty(Artist) && !string.IsNullOrEmpty(Album)) return Artist + " • " + Album;
            if (!string.IsNullOrEmpty(Artist)) return Artist;
            if (!string.IsNullOrEmpty(Album)) return Album;
            return string.Empty;
        }
    }
    public string PlatformBadge => SourcePlatform;
    public string AudioComponentId { get; init; } = string.Empty;
    public SearchResultType Type { get; init; }
    public object? PlatformData { get; init; }
}

internal partial class MediaBrowserWindowViewModel : BaseViewModel, IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
{
    /// <summary>
    /// A null Path stands for the home location; record equality makes two locations with the same
    /// path compare equal.
    /// </summary>
    private sealed record FileBrowserLocation(string? Path)
    {
        /// <summary>
        /// The cast picks the positional constructor, since a bare null would be ambiguous with the
        /// record's copy constructor.
        /// </summary>
        public static FileBrowserLocation Home { get; } = new((string?)null);
    }

    public async Task HandleNotification(FavoriteDeviceAddedNotification notification)
    {
        // A device already in either list is skipped, so it is not acquired or shown twice.
        if (SessionDevices.Any(d => d.Id == notification.DeviceId) ||
            LocalPlaybackDevices.Any(d => d.Id == notification.DeviceId))
        {
            return;
        }

        // Both the favorite and its registration must still exist; if either is missing, the
        // notification is ignored.
        var favorite = _favoriteDevicesService.GetFavoriteDevices().FirstOrDefault(f => f.Id == notification.DeviceId);
        if (favorite == null) return;

        var registration = _audioComponentRegistry.FindRegistrationById(favorite.Id);
        if (registration == null) return;

        IAudioComponent component;
        try
        {
            // If acquisition throws, handling ends with nothing added or recorded.
            component = await _audioComponentManager.AcquireAsync(registration, AcquisitionOwner);
        }
        catch (Exception)
        {
            return;
        }

        var caps = _capabilitiesProvider.GetCapabilitiesFor(component);
        var browseCapability = caps.FindCapability<IBrowseCapability>();
        var localPlaybackCapability = caps.FindCapability<ILocalFilePlaybackCapability>();

        // A component with neither capability is released at once, because it is never recorded
        // for later release.
        if (browseCapability is null && localPlaybackCapability is null)
        {
            _audioComponentManager.Release(component.Id, AcquisitionOwner);
            return;
        }

        // Recording the id here lets the removal handler and Dispose release the component later.
        _acquiredComponentIds.Add(component.Id);

        var deviceVm = new BrowsingSessionDeviceViewModel
        {
            Id = component.Id,
            DisplayName = favorite.DisplayName,
            Brand = favorite.Brand,
            ProductName = favorite.ProductName,
            RegistrationIcon = registration.Icon,
            Status = component.Status,
        };
        WireDevice(deviceVm);

        // The collections are changed on the dispatcher. A device with both capabilities appears
        // both in the session list and tree and in the local playback list.
        _dispatcherService.Invoke(() =>
        {
            if (browseCapability != null)
            {
                SessionDevices.Add(deviceVm);
                AddDeviceTreeNode(deviceVm);
            }
            if (localPlaybackCapability != null)
            {
                AddLocalPlaybackDevice(deviceVm);
            }
            HasSessionDevices = SessionDevices.Count > 0;
        });

        // Only offline components are connected. Networked ones first get the favorite's host name
        // if it is non-empty, and the session token is used when a session exists, otherwise None.
        if (component.Status == Contracts.Features.AudioComponents.AudioComponentStatus.Offline)
        {
            if (component is INetworkedAudioComponent networked && !string.IsNullOrEmpty(favorite.HostName))
                networked.Hostname = favorite.HostName;

            await ConnectComponentAsync(component, _sessionCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
    }

    public Task HandleNotification(FavoriteDeviceRemovedNotification notification)
    {
        // The same view model may sit in both lists, so both Remove calls below run; removing from
        // a list that lacks it does nothing.
        var deviceVm = SessionDevices.FirstOrDefault(d => d.Id == notification.DeviceId) ??
                       LocalPlaybackDevices.FirstOrDefault(d => d.Id == notification.DeviceId);
        if (deviceVm is null) return Task.CompletedTask;

        _dispatcherService.Invoke(() =>
        {
            SessionDevices.Remove(deviceVm);
            LocalPlaybackDevices.Remove(deviceVm);
            RemoveDeviceTreeNode(deviceVm.Id);
            HasSessionDevices = SessionDevices.Count > 0;
            // These properties depend on the collections and are not raised by the Remove calls,
            // so they are raised here.
            OnPropertyChanged(nameof(HasLocalPlaybackDevices));
            OnPropertyChanged(nameof(ShowLocalStreamingControls));
            OnPropertyChanged(nameof(CanPlaySelectedContentItem));
            // If the removed device was selected, the selection moves to the first remaining
            // playback device, or to null if none is left.
            if (SelectedLocalPlaybackDevice == deviceVm)
                SelectedLocalPlaybackDevice = LocalPlaybackDevices.FirstOrDefault();
            if (SelectedFileBrowserEntry?.CanPlay == true && LocalPlaybackDevices.Count == 0)
                LocalPlaybackStatusText = "No compatible playback device is available.";
            // Makes WPF re-check the commands' CanExecute now that the available devices have
            // changed.
            CommandManager.InvalidateRequerySuggested();
        });

        // The release happens only if this view model acquired the id, and Remove ensures it is
        // released at most once; exceptions from the release are ignored.
        if (_acquiredComponentIds.Remove(notification.DeviceId))
        {
            try { _audioComponentManager.Release(notification.DeviceId, AcquisitionOwner); } catch (Exception) { }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// _disposed makes repeated calls do nothing. Token sources are cancelled before being
    /// disposed, and the listener is unregistered before releasing, so no notification handler
    /// starts once the components are being released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _sessionCts?.Cancel(); _sessionCts?.Dispose();
        _browseCts?.Cancel(); _browseCts?.Dispose();
        _searchCts?.Cancel(); _searchCts?.Dispose();
        _debounceTimer.Stop();
        _notificationService.UnregisterListener(this);

        foreach (var id in _acquiredComponentIds)
        {
            try { _audioComponentManager.Release(id, AcquisitionOwner); } catch { /* best-effort */ }
        }
        _acquiredComponentIds.Clear();
    }
}
