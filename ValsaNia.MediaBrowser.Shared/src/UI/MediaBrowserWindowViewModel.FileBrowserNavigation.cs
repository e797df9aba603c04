/*
 * Handles navigation for two content panes, a local file browser and a device browse view, and
 * each back, forward, up and home check first asks which pane is visible. File browser navigation
 * cancels any pending load, resets the pane, loads the location on a thread-pool task, then
 * updates history stacks, tree nodes, entries and breadcrumbs, but only while it is still the
 * newest request. On the network shell location, discovered entries are merged with favorite
 * devices and registered audio components, matched by host or by normalized name. Content items
 * are activated, played or revealed in the platform file manager according to their view-model
 * type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel<TImage, TBrush>
    : BaseViewModel,
        IDisposable,
        INotificationListner<AudioComponentStatusChangedNotification>,
        INotificationListner<AudioComponentRegistryUpdateNotification>,
        INotificationListner<FavoriteDeviceAddedNotification>,
        INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
    // NAVIGATION
    private void RestoreBrowseNavigationState(BrowseNavigationState<TImage, TBrush> state)
    {
        // The tree selection is restored only when the snapshot has one; the result list and
        // breadcrumbs are then replaced wholesale from the snapshot, not merged.
        if (state.SelectedNavNode != null)
        {
            SelectDeviceTreeNode(state.SelectedNavNode);
        }

        BrowseResults.Clear();
        foreach (var item in state.Items)
        {
            BrowseResults.Add(item);
        }

        BreadcrumbItems.Clear();
        foreach (var crumb in state.Breadcrumbs)
        {
            BreadcrumbItems.Add(crumb);
        }

        // With 3 restored items the status reads "3 items"; with none it is empty and
        // IsBrowseEmpty is true.
        HasBrowseResults = BrowseResults.Count > 0;
        IsBrowseEmpty = BrowseResults.Count == 0;
        BrowseStatusText = BrowseResults.Count > 0
            ? $"{BrowseResults.Count} items"
            : string.Empty;
    }

    /// <summary>
    /// The file browser uses its own back stack and the device view uses the navigation stack; with
    /// neither pane visible the result is false.
    /// </summary>
    private bool CanNavigateBack()
    {
        return IsFileBrowserVisible
            ? _fileBrowserBackStack.Count > 0
            : IsDeviceBrowseVisible && _navigationStack.Count > 0;
    }

    private bool CanNavigateForward()
    {
        return IsFileBrowserVisible
            ? _fileBrowserForwardStack.Count > 0
            : IsDeviceBrowseVisible && _navigationForwardStack.Count > 0;
    }

    /// <summary>
    /// In device browse, Up is allowed when the node has a tree parent, or when browsing has gone
    /// below the node into containers that are not in the tree.
    /// </summary>
    private bool CanNavigateUp()
    {
        if (IsFileBrowserVisible)
        {
            return CanNavigateFileBrowserUp;
        }

        return IsDeviceBrowseVisible
            && SelectedNavNode != null
            && (SelectedNavNode.Parent != null || IsBrowsingBelowTreeNode(SelectedNavNode));
    }

    /// <summary>
    /// The file browser needs a loaded location that is not already Home; the device view needs a
    /// node other than its tree root, or browsing below the node.
    /// </summary>
    private bool CanNavigateHome()
    {
        if (IsFileBrowserVisible)
        {
            return _hasLoadedFileBrowserLocation && _fileBrowserLocation != FileBrowserLocation.Home;
        }

        return IsDeviceBrowseVisible
            && SelectedNavNode != null
            && (GetTreeRoot(SelectedNavNode) != SelectedNavNode || IsBrowsingBelowTreeNode(SelectedNavNode));
    }

    /// <summary>
    /// The file entry task is discarded, so activation returns before loading finishes; targets of
    /// any other type are ignored.
    /// </summary>
    private void ActivateContentItem(object? target)
    {
        switch (target)
        {
            case FileBrowserEntryViewModel<TImage, TBrush> fileEntry:
                _ = ActivateFileBrowserEntryAsync(fileEntry);
                break;
            case BrowseItemViewModel<TImage, TBrush> browseItem:
                OnBrowseItemClicked(browseItem);
                break;
        }
    }

    /// <summary>
    /// Only entries whose CanOpenInExplorer is true are handled, and nav nodes also need a non-null
    /// ContainerId; anything else returns without starting a process.
    /// </summary>
    private static void OpenInExplorer(object? target)
    {
        string? path;
        bool isFile;
        switch (target)
        {
            case FileBrowserEntryViewModel<TImage, TBrush> { CanOpenInExplorer: true } fileEntry:
                path = fileEntry.FullPath;
                isFile = !fileEntry.IsDirectory;
                break;
            case MediaBrowserNavNodeViewModel<TImage, TBrush> { CanOpenInExplorer: true, ContainerId: { } containerPath }:
                path = containerPath;
                isFile = false;
                break;
            default:
                return;
        }

        // Chooses the platform opener: explorer.exe on Windows, open on macOS, xdg-open on any
        // other system.
        var fileName = OperatingSystem.IsWindows() ? "explorer.exe"
            : OperatingSystem.IsMacOS() ? "open"
            : "xdg-open";

        var psi = new ProcessStartInfo(fileName)
        {
            UseShellExecute = true
        };

        // For files, Windows gets "/select," and macOS gets "-R" ahead of the path so the file is
        // highlighted inside its folder; directories are passed alone and opened directly.
        if (isFile && OperatingSystem.IsWindows())
        {
            psi.ArgumentList.Add("/select,");
        }
        else if (isFile && OperatingSystem.IsMacOS())
        {
            psi.ArgumentList.Add("-R");
        }
        else if (isFile)
        {
            // xdg-open has no select-file flag, so reveal the parent folder instead
            path = Path.GetDirectoryName(path) ?? path;
        }

        // ArgumentList passes the path as its own argument, so spaces in it need no manual
        // quoting.
        psi.ArgumentList.Add(path);
        Process.Start(psi);
    }

    /// <summary>
    /// A local file needs both CanPlay and at least one local playback device; a browse item
    /// depends on IsPlayable alone.
    /// </summary>
    private bool CanPlayContentItem(object? target) => target switch
    {
        FileBrowserEntryViewModel<TImage, TBrush> { CanPlay: true } => HasLocalPlaybackDevices,
        BrowseItemViewModel<TImage, TBrush> { IsPlayable: true } => true,
        _ => false
    };

    /// <summary>
    /// File entries only respond to PlayNow; other actions on them do nothing. The play call takes
    /// no argument, so the entry is made the selection before it starts.
    /// </summary>
    private void PlayContentItem(object? target, PlaybackAction action)
    {
        switch (target)
        {
            case FileBrowserEntryViewModel<TImage, TBrush> fileEntry
                when action == PlaybackAction.PlayNow:
                SelectedFileBrowserEntry = fileEntry;
                _ = PlayFileBrowserSelectionAsync();
                break;

            case BrowseItemViewModel<TImage, TBrush> browseItem:
                OnBrowsePlayAction(browseItem, action);
                break;
        }
    }

    /// <summary>
    /// The file location is reloaded with addHistory false so a refresh never pushes a back entry;
    /// otherwise the selected node is refreshed, which may be null.
    /// </summary>
    private void RefreshCurrentContent()
    {
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserAsync(_fileBrowserLocation, addHistory: false);
        }
        else
        {
            RefreshNavigationNodeAsync(SelectedNavNode);
        }
    }

    /// <summary>
    /// Containers are opened, playable non-containers play at once, and items that are neither do
    /// nothing.
    /// </summary>
    private void OnBrowseItemClicked(BrowseItemViewModel<TImage, TBrush>? item)
    {
        if (item == null) return;

        if (item.IsContainer)
        {
            _ = BrowseIntoContainerAsync(item);
        }
        else if (item.IsPlayable)
        {
            // Play the item directly
            OnBrowsePlayAction(item, PlaybackAction.PlayNow);
        }
    }

    private async Task NavigateFileBrowserForNodeAsync(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        // A folder node with a non-blank ContainerId maps to that path; every other node kind maps
        // to Home.
        var requestedLocation = node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder
                                && !string.IsNullOrWhiteSpace(node.ContainerId)
            ? new FileBrowserLocation(node.ContainerId)
            : FileBrowserLocation.Home;

        // Reselecting the tree node for the folder already loaded skips the reload.
        if (_hasLoadedFileBrowserLocation && requestedLocation == _fileBrowserLocation)
        {
            return;
        }

        await NavigateFileBrowserAsync(requestedLocation);
    }

    /// <summary>
    /// After trimming, "Home" and "Desktop" both go to Home, the computer display name goes to
    /// shell:ThisPC and "Network" to shell:Network, all case-insensitively; any other text is
    /// treated as a path.
    /// </summary>
    private async Task NavigateToEnteredPathAsync()
    {
        var path = NavigateToPath.Trim();
        if (path.Equals("Home", StringComparison.OrdinalIgnoreCase)
            || path.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home);
            return;
        }

        if (path.Equals(FileBrowserService.ComputerDisplayName, StringComparison.OrdinalIgnoreCase))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:ThisPC"));
            return;
        }

        if (path.Equals("Network", StringComparison.OrdinalIgnoreCase))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:Network"));
            return;
        }

        await NavigateFileBrowserAsync(new FileBrowserLocation(path));
    }

    /// <summary>
    /// Each call cancels and disposes the previous token source, so only the latest navigation may
    /// apply results; older calls see their token cancelled and leave state alone.
    /// </summary>
    private async Task NavigateFileBrowserAsync(FileBrowserLocation requestedLocation, bool addHistory = true)
    {
        _fileBrowserCts?.Cancel();
        _fileBrowserCts?.Dispose();
        _fileBrowserCts = new CancellationTokenSource();
        var token = _fileBrowserCts.Token;

        // The pane is reset at once with the requested location so the address, title and
        // breadcrumbs show the target while it loads.
        IsFileBrowserVisible = true;
        IsFileBrowserLoading = true;
        IsFileBrowserEmpty = false;
        HasFileBrowserError = false;
        FileBrowserStatusText = "Loading…";
        LocalPlaybackStatusText = string.Empty;
        FileBrowserEntries.Clear();
        SelectedFileBrowserEntry = null;
        NavigateToPath = GetFileBrowserAddress(requestedLocation);
        ContentTitle = requestedLocation.Path == null
            ? FileBrowserService.HomeDisplayName
            : GetFileBrowserDisplayName(requestedLocation.Path);
        UpdateFileBrowserBreadcrumbs(requestedLocation);
        NotifyFileBrowserNavigationStateChanged();

        try
        {
            // The load runs off the UI thread; the token given to Task.Run only stops the work
            // from starting, so the result is checked again after the await.
            var (normalizedLocation, result) = await Task.Run(
                () => LoadFileBrowserLocation(requestedLocation), token);

            if (token.IsCancellationRequested)
            {
                return;
            }

            // A null location means the path could not be normalized; the error is shown while the
            // current location and history stay unchanged.
            if (normalizedLocation == null)
            {
                FileBrowserStatusText = result.ErrorMessage ?? "The folder could not be opened.";
                IsFileBrowserEmpty = true;
                HasFileBrowserError = true;
                return;
            }

            // History grows only when asked, when a location was loaded before and when the target
            // differs, so a refresh or repeat visit adds no duplicate; a new branch clears the
            // forward stack.
            if (addHistory && _hasLoadedFileBrowserLocation && normalizedLocation != _fileBrowserLocation)
            {
                _fileBrowserBackStack.Push(_fileBrowserLocation);
                _fileBrowserForwardStack.Clear();
            }

            _fileBrowserLocation = normalizedLocation;
            _hasLoadedFileBrowserLocation = true;
            // Address and title are rewritten from the normalized location, which can differ from
            // the typed text.
            NavigateToPath = GetFileBrowserAddress(normalizedLocation);
            ContentTitle = normalizedLocation.Path == null
                ? FileBrowserService.HomeDisplayName
                : GetFileBrowserDisplayName(normalizedLocation.Path);

            var discoveredItems = result.Items;
            var loadError = result.ErrorMessage;
            // On the network location the merged list replaces the raw results, and any merged
            // entry suppresses the load error, so known devices still show when discovery fails.
            if (string.Equals(normalizedLocation.Path, "shell:Network", StringComparison.OrdinalIgnoreCase))
            {
                discoveredItems = MergeKnownNetworkDevices(discoveredItems);
                if (discoveredItems.Count > 0)
                {
                    loadError = null;
                }
            }

            // Home fills the root tree nodes; any other path fills the tree node for that path.
            if (normalizedLocation.Path == null)
            {
                PopulateFileBrowserRootNodes(discoveredItems);
            }
            else
            {
                PopulateLoadedFileBrowserTreeNode(normalizedLocation.Path, discoveredItems);
            }

            FileBrowserEntries.Clear();
            foreach (var item in discoveredItems)
            {
                FileBrowserEntries.Add(MapToFileBrowserEntryViewModel(item));
            }
            SelectedFileBrowserEntry = null;

            IsFileBrowserEmpty = FileBrowserEntries.Count == 0;
            HasFileBrowserError = loadError != null;
            FileBrowserStatusText = loadError ?? $"{FileBrowserEntries.Count} {(FileBrowserEntries.Count == 1 ? "item" : "items")}";
            UpdateFileBrowserBreadcrumbs(normalizedLocation);
            // If this sync is cancelled by a newer navigation, the resulting exception is caught
            // below.
            await SynchronizeFileBrowserTreeAsync(normalizedLocation, token);
            NotifyFileBrowserNavigationStateChanged();
        }
        catch (OperationCanceledException)
        {
            // A newer navigation replaced this request; it owns IsLoading now.
        }
        finally
        {
            // Only the current request clears the loading flag; the error return above also passes
            // through here and clears it.
            if (!token.IsCancellationRequested)
            {
                IsFileBrowserLoading = false;
                NotifyFileBrowserNavigationStateChanged();
            }
        }
    }

    /// <summary>
    /// Registrations and favorites without a display name are dropped, and duplicate registration
    /// Ids would make ToDictionary throw. Each discovered item is paired with the first unclaimed
    /// favorite that matches it, then unmatched favorites and remaining registrations are appended,
    /// and the list is sorted by name.
    /// </summary>
    private IReadOnlyList<FileBrowserEntry> MergeKnownNetworkDevices(
        IReadOnlyList<FileBrowserEntry> discoveredItems)
    {
        var registrations = _audioComponentRegistry.GetAllRegistrations([])
            .Where(registration => !string.IsNullOrWhiteSpace(registration.DisplayName))
            .ToDictionary(registration => registration.Id, StringComparer.Ordinal);

        var favorites = _favoriteDevicesService.GetFavoriteDevices()
            .Where(favorite => !string.IsNullOrWhiteSpace(favorite.DisplayName))
            .ToList();

        var matchedFavoriteIds = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<FileBrowserEntry>(discoveredItems.Count + favorites.Count);

        foreach (var discoveredItem in discoveredItems)
        {
            FavoriteDevice? matchedFavorite = null;
            AudioComponentRegistration? matchedRegistration = null;

            foreach (var favorite in favorites)
            {
                // Each favorite can rename at most one discovered item.
                if (matchedFavoriteIds.Contains(favorite.Id))
                {
                    continue;
                }

                registrations.TryGetValue(favorite.Id, out var registration);
                if (!IsNetworkDeviceMatch(discoveredItem, favorite, registration))
                {
                    continue;
                }

                matchedFavorite = favorite;
                matchedRegistration = registration;
                break;
            }

            // A matching favorite with no loaded registration is not claimed; the discovered item
            // stays unchanged and the favorite is appended later as its own entry.
            if (matchedFavorite == null || matchedRegistration == null)
            {
                items.Add(discoveredItem);
                continue;
            }

            matchedFavoriteIds.Add(matchedFavorite.Id);

            // The with expression copies the record and replaces only the name, description and
            // component id.
            items.Add(discoveredItem with
            {
                Name = matchedFavorite.DisplayName,
                TypeDescription = GetFavoriteNetworkDeviceDescription(matchedFavorite),
                AudioComponentId = matchedFavorite.Id
            });
        }

        // Favorites never claimed become device entries whose FullPath is "network-device:" plus
        // the favorite Id.
        foreach (var favoriteWithoutLoadedComponent in favorites
                     .Where(favorite => !matchedFavoriteIds.Contains(favorite.Id)))
        {
            items.Add(new FileBrowserEntry(
                $"network-device:{favoriteWithoutLoadedComponent.Id}",
                favoriteWithoutLoadedComponent.DisplayName,
                IsDirectory: false,
                IsDrive: false,
                DateModified: null,
                Size: null,
                GetFavoriteNetworkDeviceDescription(favoriteWithoutLoadedComponent),
                IsFavoriteShortcut: false,
                FileBrowserEntryKind.NetworkDevice,
                AudioComponentId: favoriteWithoutLoadedComponent.Id));
        }

        var favoriteIds = favorites
            .Select(favorite => favorite.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Registrations that are not favorites are added unless some entry already carries their
        // Id, which covers discovered items whose component id was set before the merge.
        foreach (var registration in registrations.Values
                     .Where(registration => !favoriteIds.Contains(registration.Id)))
        {
            if (items.Any(item => string.Equals(item.AudioComponentId, registration.Id, StringComparison.Ordinal)))
            {
                continue;
            }

            items.Add(new FileBrowserEntry(
                $"network-device:{registration.Id}",
                registration.DisplayName,
                IsDirectory: false,
                IsDrive: false,
                DateModified: null,
                Size: null,
                "Audio device",
                IsFavoriteShortcut: false,
                FileBrowserEntryKind.NetworkDevice,
                null));
        }

        // Sorting is case-insensitive under the current culture, so discovered and added entries
        // mix alphabetically.
        return items
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only network device entries can match. A non-null discovered host that equals the favorite's
    /// or registration's host ignoring case wins first; otherwise the normalized names must be
    /// non-empty and equal.
    /// </summary>
    internal static bool IsNetworkDeviceMatch(
        FileBrowserEntry discoveredItem,
        FavoriteDevice favorite,
        AudioComponentRegistration? registration = null)
    {
        if (discoveredItem.Kind != FileBrowserEntryKind.NetworkDevice)
        {
            return false;
        }

        var discoveredHost = NormalizeNetworkHost(discoveredItem.FullPath);
        if (discoveredHost != null)
        {
            if (string.Equals(discoveredHost, NormalizeNetworkHost(favorite.HostName), StringComparison.OrdinalIgnoreCase)
                || string.Equals(discoveredHost, NormalizeNetworkHost(registration?.HostName), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        var discoveredName = NormalizeNetworkDeviceName(discoveredItem.Name);
        return discoveredName.Length > 0
               && (string.Equals(
                       discoveredName,
                       NormalizeNetworkDeviceName(favorite.DisplayName),
                       StringComparison.Ordinal)
                   || string.Equals(
                       discoveredName,
                       NormalizeNetworkDeviceName(registration?.DisplayName),
                       StringComparison.Ordinal));
    }

    private static string? NormalizeNetworkHost(string? value)
    {
        // Blank input gives null, so a missing host never counts as a match.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        // Absolute URIs with a host reduce to that host; anything else is cut by hand below.
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            && !string.IsNullOrWhiteSpace(uri.Host))
        {
            normalized = uri.Host;
        }
        else
        {
            // Leading slashes are removed and the text is cut at the first separator; a single
            // colon is treated as a port and dropped, so host:8009 becomes host, while text with
            // several colons keeps them.
            normalized = normalized.TrimStart('\\', '/');
            var separatorIndex = normalized.IndexOfAny(['\\', '/']);
            if (separatorIndex >= 0)
            {
                normalized = normalized[..separatorIndex];
            }

            var portSeparator = normalized.LastIndexOf(':');
            if (portSeparator > 0 && normalized.IndexOf(':') == portSeparator)
            {
                normalized = normalized[..portSeparator];
            }
        }

        // A trailing dot is removed, then a ".local" suffix, so Speaker.local. and Speaker compare
        // equal; an empty result becomes null.
        normalized = normalized.Trim().TrimEnd('.');
        if (normalized.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^".local".Length];
        }

        return normalized.Length == 0 ? null : normalized;
    }

    private static string NormalizeNetworkDeviceName(string? value)
    {
        // Keeps only letters and digits in upper case, so "Living Room-2" and "living room 2" both
        // become LIVINGROOM2.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    private static string GetFavoriteNetworkDeviceDescription(FavoriteDevice favorite)
    {
        // Brand and ProductName are trimmed without a null check, so both must be non-null.
        var brand = favorite.Brand.Trim();
        var product = favorite.ProductName.Trim();

        // Brand "Acme" with product "Acme One" gives "Acme One", and with product "One" also gives
        // "Acme One"; only one part gives that part, and neither gives "Audio device".
        if (brand.Length > 0
            && product.StartsWith(brand, StringComparison.CurrentCultureIgnoreCase))
        {
            return product;
        }

        if (brand.Length > 0 && product.Length > 0)
        {
            return $"{brand} {product}";
        }

        return product.Length > 0
            ? product
            : brand.Length > 0
                ? brand
                : "Audio device";
    }

    /// <summary>
    /// Runs on the thread pool. Home returns the home entries, and shell or network computer paths
    /// pass through unchanged; other paths are normalized first.
    /// </summary>
    private (FileBrowserLocation? Location, FileBrowserResult Result) LoadFileBrowserLocation(
        FileBrowserLocation requestedLocation)
    {
        if (requestedLocation.Path == null)
        {
            return (FileBrowserLocation.Home, new FileBrowserResult(_fileBrowserService.GetHomeEntries(), null));
        }

        var path = requestedLocation.Path;
        if (FileBrowserService.IsShellPath(path)
            || FileBrowserService.IsNetworkComputerPath(path))
        {
            return (requestedLocation, _fileBrowserService.Browse(path));
        }

        // A path that fails normalization returns a null location with no entries and the error,
        // which the caller shows without changing history.
        if (!FileBrowserService.TryNormalizeDirectoryPath(path, out var normalizedPath, out var error))
        {
            return (null, new FileBrowserResult([], error));
        }

        // The normalized path, not the typed one, becomes the location that is stored and compared
        // in history.
        return (new FileBrowserLocation(normalizedPath), _fileBrowserService.Browse(normalizedPath));
    }
}
