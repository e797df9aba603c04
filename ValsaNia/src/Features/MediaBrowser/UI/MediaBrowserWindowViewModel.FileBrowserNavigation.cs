/*
 * Drives the file-browser pane of the media browser, covering typed paths, tree-node selection and
 * refreshes. Each request is loaded on a background thread, and the results then update the entry
 * list, status text, breadcrumbs and navigation tree. Every navigation cancels the previous one
 * through _fileBrowserCts, so a superseded load stops before it writes its results. The back and
 * forward stacks change only after a location has actually loaded. For the Network location, the
 * discovered entries are merged with registered audio components and favorite devices, which are
 * matched by normalized host or name. Folder tree nodes start with a placeholder child and are
 * filled later, either from a listing that has just loaded or from a separate browse.
 */
namespace ValsaNia.Features.MediaBrowser.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Controls;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.MediaBrowser.Services;

internal partial class MediaBrowserWindowViewModel : BaseViewModel,
    IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
{
    /// <summary>
    /// Reloads the current view without adding history. The file-browser pane reloads its last
    /// location, and otherwise the selected navigation node is refreshed, which assumes
    /// SelectedNavNode is set. Both tasks are discarded, so their exceptions are not observed here.
    /// </summary>
    private void RefreshCurrentContent()
    {
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserAsync(_fileBrowserLocation, addHistory: false);
            return;
        }
        _ = RefreshNavigationNodeAsync(SelectedNavNode!);
    }

    /// <summary>
    /// A null item, or one that is neither a container nor playable, is ignored. Container is
    /// checked first, so an item that is both is browsed into rather than played.
    /// </summary>
    private void OnBrowseItemClicked(BrowseItemViewModel? item)
    {
        if (item is null) return;

        if (item.IsContainer)
        {
            _ = BrowseIntoContainerAsync(item);
        }
        else if (item.IsPlayable)
        {
            OnBrowsePlayAction(item, PlaybackAction.ClearAndPlay);
        }
    }

    private async Task NavigateFileBrowserForNodeAsync(MediaBrowserNavNodeViewModel node)
    {
        // Only a folder node with a non-blank ContainerId opens that path. Any other node, such as
        // the file-browser root, opens Home (a null Path).
        FileBrowserLocation destination = node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder && !string.IsNullOrWhiteSpace(node.ContainerId)
            ? new FileBrowserLocation(node.ContainerId)
            : FileBrowserLocation.Home;
        // Skips the reload when the destination is already the loaded location, so selecting the
        // current folder's node does not reset the list.
        if (_hasLoadedFileBrowserLocation && destination == _fileBrowserLocation) return;
        await NavigateFileBrowserAsync(destination);
    }

    private async Task NavigateToEnteredPathAsync()
    {
        // Matching is case-insensitive after trimming. "Home" and "Desktop" both go to Home, and
        // "This PC" and "Network" map to shell paths. Any other text is validated later by
        // LoadFileBrowserLocation.
        string requestedPath = NavigateToPath.Trim();
        if (requestedPath.Equals("Home", StringComparison.OrdinalIgnoreCase)
            || requestedPath.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home);
        }
        else if (requestedPath.Equals("This PC", StringComparison.OrdinalIgnoreCase))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:ThisPC"));
        }
        else if (requestedPath.Equals("Network", StringComparison.OrdinalIgnoreCase))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation("shell:Network"));
        }
        else
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation(requestedPath));
        }
    }

    private async Task NavigateFileBrowserAsync(FileBrowserLocation requestedLocation, bool addHistory = true)
    {
        // The old source is cancelled before disposal, so an earlier call still awaiting its load
        // sees cancellation and drops its result. Its finally block then leaves the loading flag
        // to this call.
        _fileBrowserCts?.Cancel();
        _fileBrowserCts?.Dispose();
        _fileBrowserCts = new CancellationTokenSource();
        CancellationToken cancellationToken = _fileBrowserCts.Token;

        IsFileBrowserVisible = true;
        IsFileBrowserLoading = true;
        IsFileBrowserEmpty = false;
        HasFileBrowserError = false;
        FileBrowserStatusText = "Loading…";
        LocalPlaybackStatusText = string.Empty;
        FileBrowserEntries.Clear();
        SelectedFileBrowserEntry = null;
        // The address and title show the requested location at once. They are replaced further
        // down with the normalized location once it loads.
        NavigateToPath = GetFileBrowserAddress(requestedLocation);
        ContentTitle = requestedLocation.Path is null ? "Desktop" : GetFileBrowserDisplayName(requestedLocation.Path);
        UpdateFileBrowserBreadcrumbs(requestedLocation);
        NotifyFileBrowserNavigationStateChanged();

        // The token only stops the load from starting. The IsCancellationRequested check after the
        // await is what discards a result that finished after a newer navigation began.
        try
        {
            (FileBrowserLocation? browsedLocation, FileBrowserResult result) = await Task.Run(
                () => LoadFileBrowserLocation(requestedLocation),
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A null location means the path failed normalization. The error is shown, while
            // _fileBrowserLocation and both history stacks keep their previous values.
            if (browsedLocation is null)
            {
                FileBrowserStatusText = result.ErrorMessage ?? "The folder could not be opened.";
                IsFileBrowserEmpty = true;
                HasFileBrowserError = true;
                return;
            }

            // History grows only when addHistory is true, something has loaded before, and the
            // location actually changed. Any new forward navigation invalidates the forward stack.
            if (addHistory && _hasLoadedFileBrowserLocation && browsedLocation != _fileBrowserLocation)
            {
                _fileBrowserBackStack.Push(_fileBrowserLocation);
                _fileBrowserForwardStack.Clear();
            }
            _fileBrowserLocation = browsedLocation;
            _hasLoadedFileBrowserLocation = true;
            NavigateToPath = GetFileBrowserAddress(browsedLocation);
            ContentTitle = browsedLocation.Path is null ? "Desktop" : GetFileBrowserDisplayName(browsedLocation.Path);

            IReadOnlyList<FileBrowserEntry> entries = result.Items;
            string? errorMessage = result.ErrorMessage;
            // For the Network view, any merged entry clears the shell's error message, because
            // known devices still give a usable list.
            if (string.Equals(browsedLocation.Path, "shell:Network", StringComparison.OrdinalIgnoreCase))
            {
                entries = MergeKnownNetworkDevices(entries);
                if (entries.Count > 0) errorMessage = null;
            }
            // A Home listing rebuilds the root node's children. Any other path fills the matching
            // tree node, if the tree already contains one.
            if (browsedLocation.Path is null)
            {
                PopulateFileBrowserRootNodes(entries);
            }
            else
            {
                PopulateLoadedFileBrowserTreeNode(browsedLocation.Path, entries);
            }

            FileBrowserEntries.Clear();
            foreach (FileBrowserEntry entry in entries)
            {
                FileBrowserEntries.Add(MapToFileBrowserEntryViewModel(entry));
            }

            SelectedFileBrowserEntry = null;
            IsFileBrowserEmpty = FileBrowserEntries.Count == 0;
            HasFileBrowserError = errorMessage is not null;
            // Example: one entry gives "1 item" and three give "3 items". An error message takes
            // precedence even when entries exist.
            FileBrowserStatusText = errorMessage ?? $"{FileBrowserEntries.Count} {(FileBrowserEntries.Count == 1 ? "item" : "items")}";
            UpdateFileBrowserBreadcrumbs(browsedLocation);
            // Tree synchronization gets the same token, so a newer navigation can cancel it. An
            // OperationCanceledException from it is swallowed by the catch below.
            await SynchronizeFileBrowserTreeAsync(browsedLocation, cancellationToken);
            NotifyFileBrowserNavigationStateChanged();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Only a call that was not superseded clears the loading flag. This keeps an older
            // call from hiding the newer call's loading state.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsFileBrowserLoading = false;
                NotifyFileBrowserNavigationStateChanged();
            }
        }
    }

    /// <summary>
    /// Registrations with a host name are keyed by Id; duplicate ids would make ToDictionary throw.
    /// Only favorites that have such a registration take part. Each discovered entry is matched to
    /// the first unused favorite that fits and takes its name, description and id. Unmatched
    /// favorites are then appended, followed by non-favorite registrations, and the result is
    /// sorted by name.
    /// </summary>
    private IReadOnlyList<FileBrowserEntry> MergeKnownNetworkDevices(IReadOnlyList<FileBrowserEntry> discoveredItems)
    {
        Dictionary<string, AudioComponentRegistration> registrations = _audioComponentRegistry
            .GetAllRegistrations()
            .Where(registration => !string.IsNullOrWhiteSpace(registration.HostName))
            .ToDictionary(registration => registration.Id, StringComparer.Ordinal);
        var favorites = _favoriteDevicesService.GetFavoriteDevices()
            .Where(favorite => registrations.ContainsKey(favorite.Id))
            .ToList();
        var matchedFavoriteIds = new HashSet<string>(StringComparer.Ordinal);
        var resultItems = new List<FileBrowserEntry>(discoveredItems.Count + favorites.Count);

        foreach (FileBrowserEntry discoveredItem in discoveredItems)
        {
            FavoriteDevice? matchingFavorite = null;
            AudioComponentRegistration? matchingRegistration = null;
            foreach (FavoriteDevice favorite in favorites)
            {
                // Each favorite is used at most once, so two discovered entries for one device
                // keep one renamed and one as discovered.
                if (matchedFavoriteIds.Contains(favorite.Id)) continue;
                AudioComponentRegistration registration = registrations[favorite.Id];
                if (IsNetworkDeviceMatch(discoveredItem, favorite, registration))
                {
                    matchingFavorite = favorite;
                    matchingRegistration = registration;
                    break;
                }
            }
            if (matchingFavorite is null || matchingRegistration is null)
            {
                resultItems.Add(discoveredItem);
            }
            else
            {
                matchedFavoriteIds.Add(matchingFavorite.Id);
                resultItems.Add(discoveredItem with
                {
                    Name = matchingFavorite.DisplayName,
                    TypeDescription = GetFavoriteNetworkDeviceDescription(matchingFavorite),
                    AudioComponentId = matchingFavorite.Id
                });
            }
        }

        // A favorite not found on the network still appears, with a synthetic "network-device:"
        // path and CanPlay false.
        foreach (FavoriteDevice favorite in favorites.Where(favorite => !matchedFavoriteIds.Contains(favorite.Id)))
        {
            resultItems.Add(new FileBrowserEntry(
                FullPath: "network-device:" + favorite.Id,
                Name: favorite.DisplayName,
                IsDirectory: false,
                IsDrive: false,
                DateModified: null,
                Size: null,
                TypeDescription: GetFavoriteNetworkDeviceDescription(favorite),
                CanPlay: false,
                Kind: FileBrowserEntryKind.NetworkDevice,
                AudioComponentId: favorite.Id));
        }
        HashSet<string> favoriteIds = favorites
            .Select(favorite => favorite.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (AudioComponentRegistration registration in registrations.Values.Where(registration => !favoriteIds.Contains(registration.Id)))
        {
            // In this method only favorite-based entries get an AudioComponentId, so this skips
            // registrations whose id is already in the list.
            if (resultItems.Any(item => string.Equals(item.AudioComponentId, registration.Id, StringComparison.Ordinal))) continue;
            resultItems.Add(new FileBrowserEntry(
                FullPath: "network-device:" + registration.Id,
                Name: registration.DisplayName,
                IsDirectory: false,
                IsDrive: false,
                DateModified: null,
                Size: null,
                TypeDescription: "Audio device",
                CanPlay: false,
                Kind: FileBrowserEntryKind.NetworkDevice));
        }
        return resultItems
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only NetworkDevice entries can match. Hosts are compared first, case-insensitively, against
    /// both the favorite's and the registration's host. Otherwise the normalized names are
    /// compared. Example: "\\NAS\Music" and host "nas.local" both normalize to NAS/nas and match.
    /// Names "Living Room" and "living-room" both become "LIVINGROOM". An empty normalized name
    /// never matches, and a null registration contributes a null host that cannot equal a non-null
    /// one.
    /// </summary>
    internal static bool IsNetworkDeviceMatch(
        FileBrowserEntry discoveredItem,
        FavoriteDevice favorite,
        AudioComponentRegistration? registration = null)
    {
        if (discoveredItem.Kind != FileBrowserEntryKind.NetworkDevice) return false;

        string? discoveredHost = NormalizeNetworkHost(discoveredItem.FullPath);
        if (discoveredHost is not null &&
            (string.Equals(discoveredHost, NormalizeNetworkHost(favorite.HostName), StringComparison.OrdinalIgnoreCase) ||
             string.Equals(discoveredHost, NormalizeNetworkHost(registration?.HostName), StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        string discoveredName = NormalizeNetworkDeviceName(discoveredItem.Name);
        return discoveredName.Length > 0 &&
               (string.Equals(discoveredName, NormalizeNetworkDeviceName(favorite.DisplayName), StringComparison.Ordinal) ||
                string.Equals(discoveredName, NormalizeNetworkDeviceName(registration?.DisplayName), StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null for blank input, so two blank hosts never count as equal.
    /// </summary>
    private static string? NormalizeNetworkHost(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        string host = value.Trim();
        // An absolute URI with a host uses Uri.Host, which already excludes scheme, port and path.
        if (Uri.TryCreate(host, UriKind.Absolute, out Uri? uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            host = uri.Host;
        }
        else
        {
            // For UNC-style or bare values, leading slashes are stripped and the text is cut at
            // the next slash. Example: "\\nas.local\music" becomes "nas.local".
            host = host.TrimStart('\\', '/');
            int separatorIndex = host.IndexOfAny(['\\', '/']);
            if (separatorIndex >= 0) host = host[..separatorIndex];

            int portSeparatorIndex = host.LastIndexOf(':');
            // A port is removed only when there is exactly one colon, not at position 0. A value
            // with several colons, such as an IPv6 literal, keeps all of them.
            if (portSeparatorIndex > 0 && host.IndexOf(':') == portSeparatorIndex)
            {
                host = host[..portSeparatorIndex];
            }
        }

        host = host.Trim().TrimEnd('.');
        // Trailing dots go first, so "nas.local." and "nas.local" both reduce to "nas".
        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) host = host[..^6];
        return host.Length == 0 ? null : host;
    }

    private static string NormalizeNetworkDeviceName(string? value)
    {
        // Keeps only letters and digits and uppercases them, so spacing, punctuation and case
        // differences vanish. Example: "Living Room 2" becomes "LIVINGROOM2".
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    private static string GetFavoriteNetworkDeviceDescription(FavoriteDevice favorite)
    {
        // Example with brand "Acme": product "Acme One" stays "Acme One", and product "One"
        // becomes "Acme One". If both are blank, the result is "Audio device".
        string brand = favorite.Brand.Trim();
        string productName = favorite.ProductName.Trim();
        if (brand.Length > 0 && productName.StartsWith(brand, StringComparison.CurrentCultureIgnoreCase)) return productName;
        if (brand.Length > 0 && productName.Length > 0) return brand + " " + productName;
        if (productName.Length > 0) return productName;
        return brand.Length > 0 ? brand : "Audio device";
    }

    /// <summary>
    /// Runs on a thread pool thread. A null path loads Home entries. Shell and network-computer
    /// paths are browsed unchanged. Other paths must normalize first; on failure a null location
    /// and the error with no items are returned. On success the normalized path becomes the
    /// location, so history and the address bar use that form.
    /// </summary>
    private (FileBrowserLocation? Location, FileBrowserResult Result) LoadFileBrowserLocation(FileBrowserLocation requestedLocation)
    {
        if (requestedLocation.Path is null)
        {
            return (FileBrowserLocation.Home, new FileBrowserResult(_fileBrowserService.GetHomeEntries()));
        }

        if (FileBrowserService.IsShellPath(requestedLocation.Path) || FileBrowserService.IsNetworkComputerPath(requestedLocation.Path))
        {
            return (requestedLocation, _fileBrowserService.Browse(requestedLocation.Path));
        }

        if (!FileBrowserService.TryNormalizeDirectoryPath(requestedLocation.Path, out string normalizedPath, out string? errorMessage))
        {
            return (null, new FileBrowserResult([], errorMessage));
        }

        return (new FileBrowserLocation(normalizedPath), _fileBrowserService.Browse(normalizedPath));
    }

    private FileBrowserEntryViewModel MapToFileBrowserEntryViewModel(FileBrowserEntry entry)
    {
        // The registration supplies the icon, and the active component supplies status and
        // utilities. With no id, neither lookup runs.
        AudioComponentRegistration? registration = string.IsNullOrWhiteSpace(entry.AudioComponentId)
            ? null
            : _audioComponentRegistry.FindRegistrationById(entry.AudioComponentId);
        IAudioComponent? component = string.IsNullOrWhiteSpace(entry.AudioComponentId)
            ? null
            : _audioComponentManager.ActiveComponents.FirstOrDefault(component => component.Id == entry.AudioComponentId);
        MediaBrowserUtilityViewModel[] utilities = component is null
            ? []
            : _utilitiesResolver.GetUtilitiesFor(component)
                .Select(utility => new MediaBrowserUtilityViewModel(utility, _themeService))
                .ToArray();

        return new FileBrowserEntryViewModel
        {
            FullPath = entry.FullPath,
            Name = entry.Name,
            IsDirectory = entry.IsDirectory,
            IsDrive = entry.IsDrive,
            CanPlay = entry.CanPlay,
            CanFavorite = CanFavoriteFolder(entry),
            IsFavorite = CanFavoriteFolder(entry) && _fileBrowserService.IsFavoriteFolder(entry.FullPath),
            TypeDescription = entry.TypeDescription,
            IsFavoriteShortcut = entry.IsFavoriteShortcut,
            Kind = entry.Kind,
            DateModified = entry.DateModified,
            Size = entry.Size,
            AudioComponentId = entry.AudioComponentId,
            RegistrationIcon = registration?.Icon,
            Utilities = utilities,
            ConnectionStatus = entry.AudioComponentId is not null ? component?.Status ?? AudioComponentStatus.Unavailable : null,
            ShellIcon = _windowsShellIconService.GetIcon(
                entry.Kind == FileBrowserEntryKind.NetworkDevice ? "shell:Network" : entry.FullPath,
                entry.IsDirectory,
                entry.IsDrive,
                entry.Kind != FileBrowserEntryKind.FileSystem)
        };
    }

    private void PopulateFileBrowserRootNodes(IReadOnlyList<FileBrowserEntry> entries)
    {
        // First throws if no FileBrowserRoot node exists. Only directory entries become tree
        // nodes.
        MediaBrowserNavNodeViewModel rootNode = NavTreeNodes.First(node => node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot);
        rootNode.Children.Clear();
        foreach (FileBrowserEntry entry in entries.Where(item => item.IsDirectory))
        {
            rootNode.Children.Add(CreateFileBrowserTreeNode(entry, rootNode));
        }
        rootNode.IsLoaded = true;
        rootNode.IsExpanded = true;
    }

    /// <summary>
    /// Each folder node gets a placeholder child so the tree shows an expander before its children
    /// exist. IsLoaded stays false until PopulateFileBrowserTreeNodeChildren replaces the
    /// placeholder. The favorite, open-in-Explorer and stream flags all follow CanFavoriteFolder.
    /// </summary>
    private MediaBrowserNavNodeViewModel CreateFileBrowserTreeNode(FileBrowserEntry entry, MediaBrowserNavNodeViewModel parent)
    {
        bool canFavorite = CanFavoriteFolder(entry);
        var folderNode = new MediaBrowserNavNodeViewModel
        {
            DisplayName = entry.Name,
            IconGlyph = "\uF12B",
            ShellIcon = _windowsShellIconService.GetIcon(entry.FullPath, isDirectory: true, entry.IsDrive, entry.Kind != FileBrowserEntryKind.FileSystem),
            Kind = MediaBrowserNavNodeKind.FileBrowserFolder,
            IsExpandable = true,
            CanFavorite = canFavorite,
            CanOpenInExplorer = canFavorite,
            CanStream = canFavorite,
            IsFavorite = canFavorite && _fileBrowserService.IsFavoriteFolder(entry.FullPath),
            ContainerId = entry.FullPath,
            Parent = parent
        };
        folderNode.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(folderNode));
        return folderNode;
    }

    private MediaBrowserNavNodeViewModel CreateFileBrowserTreeNode(string path, MediaBrowserNavNodeViewModel parent)
    {
        string? pathRoot = Path.GetPathRoot(path);
        // A path is treated as a drive when it equals its own root. For example, "C:\" is a drive
        // and "C:\Music" is not.
        bool isDrive = !string.IsNullOrWhiteSpace(pathRoot) && PathsEqual(pathRoot, path);
        bool isShell = FileBrowserService.IsShellPath(path) || FileBrowserService.IsNetworkComputerPath(path);
        bool canFavorite = CanFavoriteFolder(path);
        var folderNode = new MediaBrowserNavNodeViewModel
        {
            DisplayName = GetFileBrowserDisplayName(path),
            IconGlyph = "\uF12B",
            ShellIcon = _windowsShellIconService.GetIcon(path, isDirectory: true, isDrive, isShell),
            Kind = MediaBrowserNavNodeKind.FileBrowserFolder,
            IsExpandable = true,
            CanFavorite = canFavorite,
            CanOpenInExplorer = canFavorite,
            CanStream = canFavorite,
            IsFavorite = canFavorite && _fileBrowserService.IsFavoriteFolder(path),
            ContainerId = path,
            Parent = parent
        };
        folderNode.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(folderNode));
        return folderNode;
    }

    private async Task PopulateFileBrowserTreeChildrenAsync(MediaBrowserNavNodeViewModel node, CancellationToken cancellationToken)
    {
        // Returns early for a node that is already loaded or has no path, so expanding a node
        // twice does not browse twice.
        if (node.IsLoaded || string.IsNullOrWhiteSpace(node.ContainerId)) return;

        FileBrowserResult result = await Task.Run(
            () => _fileBrowserService.Browse(node.ContainerId),
            cancellationToken);
        // Checked after the background browse so a cancelled expansion does not replace the
        // children. Only Items are used, and any error message in the result is dropped.
        cancellationToken.ThrowIfCancellationRequested();
        PopulateFileBrowserTreeNodeChildren(node, result.Items);
    }

    private void PopulateLoadedFileBrowserTreeNode(string path, IReadOnlyList<FileBrowserEntry> entries)
    {
        // Top-level nodes are searched in order, and only the first match is filled. If the path
        // is not in the tree yet, nothing changes.
        foreach (MediaBrowserNavNodeViewModel rootNode in NavTreeNodes)
        {
            MediaBrowserNavNodeViewModel? target = FindFileBrowserTreeNode(rootNode, path);
            if (target is not null)
            {
                PopulateFileBrowserTreeNodeChildren(target, entries);
                return;
            }
        }
    }

    private void PopulateFileBrowserTreeNodeChildren(MediaBrowserNavNodeViewModel node, IReadOnlyList<FileBrowserEntry> entries)
    {
        // Clearing first removes the placeholder and any stale children before the fresh directory
        // list is added.
        node.Children.Clear();
        foreach (FileBrowserEntry entry in entries.Where(item => item.IsDirectory))
        {
            node.Children.Add(CreateFileBrowserTreeNode(entry, node));
        }
        node.IsLoaded = true;
    }

    /// <summary>
    /// Depth-first, pre-order search that compares paths case-insensitively and matches only folder
    /// nodes. It still descends through every node's children, so the first match found is
    /// returned.
    /// </summary>
    private static MediaBrowserNavNodeViewModel? FindFileBrowserTreeNode(MediaBrowserNavNodeViewModel node, string path)
    {
        if (node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder &&
            string.Equals(node.ContainerId, path, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }

        foreach (MediaBrowserNavNodeViewModel child in node.Children)
        {
            MediaBrowserNavNodeViewModel? match = FindFileBrowserTreeNode(child, path);
            if (match is not null) return match;
        }

        return null;
    }
}
