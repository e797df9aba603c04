/*
 * Handles favorites, breadcrumb trails, local-file streaming and multi-source search for the media
 * browser window view model. Favorite toggles send file-system folders to the file browser service
 * and browse containers to the source favorites service, and RefreshFavoriteState re-reads both
 * services to sync flags on file entries, browse results and the whole nav tree.
 * UpdateFileBrowserBreadcrumbs rebuilds the file browser trail from scratch and ends every path
 * with MarkLastBreadcrumb, so exactly the final crumb is flagged. A crumb click either navigates
 * the file browser, jumps to a tree node, or unwinds the device navigation stack. Search restarts
 * a debounce timer on each text change, and ExecuteSearchAsync fans out one SearchOneDeviceAsync
 * per capable device, merging results on the dispatcher as they arrive, with _searchCts shared so
 * a newer query cancels an older one.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;


namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel<TImage, TBrush> : BaseViewModel,
    IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
    /// <summary>
    /// True only for content items or nav nodes whose CanFavorite is set; any other object,
    /// including null, yields false.
    /// </summary>
    private bool CanToggleFavorite(object? target)
    {
        return target is MediaBrowserContentItemViewModel<TImage, TBrush> { CanFavorite: true }
            || target is MediaBrowserNavNodeViewModel<TImage, TBrush> { CanFavorite: true };
    }

    /// <summary>
    /// Asks the service for the current state first, then flips it; the same removing flag drives
    /// both the service call and the telemetry label, so they always agree.
    /// </summary>
    private void ToggleFileFolderFavorite(string path)
    {
        var removing = _fileBrowserService.IsFavoriteFolder(path);
        if (removing) _fileBrowserService.RemoveFavoriteFolder(path);
        else _fileBrowserService.AddFavoriteFolder(path);
        _usageTelemetry.Track("media-browser", removing ? "favorite-removed" : "favorite-added", "file-folder");
    }

    /// <summary>
    /// Same toggle pattern as the folder version, keyed by component id plus container id; adding
    /// takes the whole favorite record, so its name, type and image are stored with it.
    /// </summary>
    private void ToggleSourceFavorite(BrowseSourceFavorite favorite)
    {
        var removing = _browseSourceFavoritesService.IsFavorite(favorite.AudioComponentId, favorite.ContainerId);
        if (removing) _browseSourceFavoritesService.RemoveFavorite(favorite.AudioComponentId, favorite.ContainerId);
        else _browseSourceFavoritesService.AddFavorite(favorite);
        _usageTelemetry.Track("media-browser", removing ? "favorite-removed" : "favorite-added", "source-container");
    }

    /// <summary>
    /// When the item carries no component id (null, empty or whitespace), the id falls back to the
    /// selected nav node's id, then to an empty string.
    /// </summary>
    private BrowseSourceFavorite CreateSourceFavorite(BrowseItemViewModel<TImage, TBrush> item)
    {
        string audioComponentId = !string.IsNullOrWhiteSpace(item.AudioComponentId)
            ? item.AudioComponentId
            : SelectedNavNode?.AudioComponentId ?? string.Empty;
        return new BrowseSourceFavorite(
            audioComponentId,
            item.Id,
            item.Name,
            item.ItemType,
            item.Ecosystem,
            item.SourceDeviceName,
            item.ImageUrl);
    }

    /// <summary>
    /// Static counterpart for raw BrowseItem data; the caller supplies the fallback id instead of
    /// it being read from SelectedNavNode, and the raw item's Type maps where the view model uses
    /// ItemType.
    /// </summary>
    private static BrowseSourceFavorite CreateSourceFavorite(BrowseItem item, string fallbackAudioComponentId) => new(
        string.IsNullOrWhiteSpace(item.AudioComponentId) ? fallbackAudioComponentId : item.AudioComponentId,
        item.Id,
        item.Name,
        item.Type,
        item.Ecosystem,
        item.SourceDeviceName,
        item.ImageUrl);

    private async Task RefreshNavigationNodeAsync(MediaBrowserNavNodeViewModel<TImage, TBrush>? node)
    {
        // Null, non-expandable or already-loading nodes are ignored, so a refresh can't overlap an
        // in-flight load.
        if (node == null || !node.IsExpandable || node.IsLoading) return;

        // File browser nodes refresh by re-navigating to the same location with addHistory false,
        // so a refresh adds no back step.
        if (node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot)
        {
            await NavigateFileBrowserAsync(FileBrowserLocation.Home, addHistory: false).ConfigureAwait(true);
            return;
        }

        if (node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder && !string.IsNullOrWhiteSpace(node.ContainerId))
        {
            await NavigateFileBrowserAsync(new FileBrowserLocation(node.ContainerId), addHistory: false).ConfigureAwait(true);
            return;
        }

        // For device nodes, resetting IsLoaded and replacing the children with a single
        // placeholder returns the node to its unloaded shape before ExpandNavNodeAsync fetches it
        // again.
        node.IsLoaded = false;
        node.AllBrowseItems.Clear();
        node.Children.Clear();
        node.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(node));
        await ExpandNavNodeAsync(node).ConfigureAwait(true);
    }

    /// <summary>
    /// Only real file-system directories whose path passes the string checks below qualify; files
    /// and non-file-system entries return false.
    /// </summary>
    private static bool CanFavoriteFolder(FileBrowserEntry entry) => entry.IsDirectory && entry.Kind == FileBrowserEntryKind.FileSystem
                                                                    && CanFavoriteFolder(entry.FullPath);

    /// <summary>
    /// Rejects blank paths, shell paths and network computer paths.
    /// </summary>
    private static bool CanFavoriteFolder(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
               && !FileBrowserService.IsShellPath(path)
               && !FileBrowserService.IsNetworkComputerPath(path);
    }

    /// <summary>
    /// Re-reads favorite flags from both services; only items with CanFavorite are touched, and nav
    /// nodes are walked recursively.
    /// </summary>
    private void RefreshFavoriteState()
    {
        foreach (FileBrowserEntryViewModel<TImage, TBrush> item in FileBrowserEntries.Where(item => item.CanFavorite))
            item.IsFavorite = _fileBrowserService.IsFavoriteFolder(item.FullPath);
        foreach (BrowseItemViewModel<TImage, TBrush> result in BrowseResults.Where(item => item.CanFavorite))
            result.IsFavorite = _browseSourceFavoritesService.IsFavorite(result.AudioComponentId, result.Id);
        foreach (MediaBrowserNavNodeViewModel<TImage, TBrush> node in NavTreeNodes) RefreshFavoriteState(node);
    }

    /// <summary>
    /// Folder nodes are checked against folder favorites and all other nodes against source
    /// favorites; recursion still enters the children of a node that can't be favorited, so nested
    /// favoritable nodes update too.
    /// </summary>
    private void RefreshFavoriteState(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        if (node.CanFavorite && node.ContainerId is not null)
            node.IsFavorite = node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder
                ? _fileBrowserService.IsFavoriteFolder(node.ContainerId)
                : _browseSourceFavoritesService.IsFavorite(node.AudioComponentId, node.ContainerId);
        foreach (MediaBrowserNavNodeViewModel<TImage, TBrush> child in node.Children) RefreshFavoriteState(child);
    }

    /// <summary>
    /// Ignores anything that isn't a device, makes it the selected playback device, then starts
    /// playback without awaiting, so the handler returns at once.
    /// </summary>
    private void StreamSelectedContentToDevice(object? target)
    {
        if (target is not BrowsingSessionDeviceViewModel<TImage, TBrush> device) return;
        SelectedLocalPlaybackDevice = device;
        _ = PlayFileBrowserSelectionAsync(device);
    }

    /// <summary>
    /// Streams only when the selected node can stream and has a non-null ContainerId, which is then
    /// passed on as the path to play.
    /// </summary>
    private void StreamSelectedTreeNodeToDevice(BrowsingSessionDeviceViewModel<TImage, TBrush> device)
    {
        var node = SelectedNavNode;
        if (node is not { CanStream: true, ContainerId: { } path }) return;
        SelectedLocalPlaybackDevice = device;
        _ = PlayFileBrowserPathAsync(path, node.DisplayName, device);
    }

    /// <summary>
    /// An explicitly requested device wins over the selected one. With no file selected this
    /// returns silently; with no device it sets a prompt instead.
    /// </summary>
    private async Task PlayFileBrowserSelectionAsync(BrowsingSessionDeviceViewModel<TImage, TBrush>? requestedTarget = null)
    {
        FileBrowserEntryViewModel<TImage, TBrush>? selected = SelectedFileBrowserEntry;
        BrowsingSessionDeviceViewModel<TImage, TBrush>? target = requestedTarget ?? SelectedLocalPlaybackDevice;
        if (selected is null)
            return;
        if (target is null)
        {
            LocalPlaybackStatusText = "Select a compatible playback device.";
            return;
        }
        await PlayFileBrowserPathAsync(selected.FullPath, selected.Name, target).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the device busy, starts playback, and reports the outcome through status text and
    /// telemetry; the file count returned by the service chooses between the single-item and
    /// multi-file messages.
    /// </summary>
    private async Task PlayFileBrowserPathAsync(string path, string displayName, BrowsingSessionDeviceViewModel<TImage, TBrush> target)
    {
        target.IsBusy = true;
        LocalPlaybackStatusText = $"Starting stream from HiFi Control to {target.DisplayName}…";
        try
        {
            // With ConfigureAwait(false) the rest may run off the UI thread, which is why the
            // status text and busy flag updates below go through the dispatcher.
            int fileCount = await _localFilePlaybackService.PlayAsync(target.Id, path, CancellationToken.None).ConfigureAwait(false);
            // Telemetry records only whether the path is a directory and the file count passed
            // through CountBucket, not the path itself.
            _usageTelemetry.Track("media-browser", "local-stream-started",
                $"selection:{(Directory.Exists(path) ? "folder" : "file")};files:{CountBucket(fileCount)}", result: "succeeded");
            _dispatcherService.Invoke(() => LocalPlaybackStatusText = fileCount == 1
                ? $"Streaming {displayName} from HiFi Control to {target.DisplayName}"
                : $"Streaming {fileCount} files in {displayName} from HiFi Control to {target.DisplayName}");
        }
        catch (Exception ex)
        {
            // Failure telemetry omits the file count because none was returned; the exception
            // message becomes the status text.
            _usageTelemetry.Track("media-browser", "local-stream-started",
                $"selection:{(Directory.Exists(path) ? "folder" : "file")}", result: "failed");
            _dispatcherService.Invoke(() => LocalPlaybackStatusText = ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the device never stays busy.
            _dispatcherService.Invoke(() => target.IsBusy = false);
        }
    }

    /// <summary>
    /// Every trail starts with a Home crumb whose path is null. Example: a path under HomePath
    /// yields Home plus one crumb per folder below home, while a path on another drive yields Home,
    /// Computer, the matching This PC entry, then its folders.
    /// </summary>
    private void UpdateFileBrowserBreadcrumbs(FileBrowserLocation location)
    {
        BreadcrumbItems.Clear();
        AddFileBrowserBreadcrumb(FileBrowserService.HomeDisplayName, null);

        // A null path or the home path itself needs no further crumbs.
        if (location.Path is null || PathsEqual(location.Path, FileBrowserService.HomePath))
        {
            MarkLastBreadcrumb();
            return;
        }

        // Shell locations match case-insensitively and each gets one fixed crumb after Home.
        if (string.Equals(location.Path, "shell:ThisPC", StringComparison.OrdinalIgnoreCase))
        {
            AddFileBrowserBreadcrumb(FileBrowserService.ComputerDisplayName, "shell:ThisPC");
            MarkLastBreadcrumb();
            return;
        }

        if (string.Equals(location.Path, "shell:Network", StringComparison.OrdinalIgnoreCase))
        {
            AddFileBrowserBreadcrumb("Network", "shell:Network");
            MarkLastBreadcrumb();
            return;
        }

        // UNC paths get a Network crumb, then a crumb for the computer and one for the share, then
        // one crumb per folder below the share.
        if (location.Path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            AddFileBrowserBreadcrumb("Network", "shell:Network");
            string uncComputerPath = GetUncComputerPath(location.Path);
            AddFileBrowserBreadcrumb(GetFileBrowserDisplayName(uncComputerPath), uncComputerPath);
            // A location that is only a network computer ends the trail at the computer crumb.
            if (!FileBrowserService.IsNetworkComputerPath(location.Path))
            {
                // Path.GetPathRoot of a UNC path such as \\server\share\a returns \\server\share,
                // which becomes the share crumb and the base for segments, leaving a single crumb
                // a; an empty root falls back to the whole path.
                string sharePath = Path.GetPathRoot(location.Path) is { Length: > 0 } shareRoot ? shareRoot : location.Path;
                AddFileBrowserBreadcrumb(GetFileBrowserDisplayName(sharePath), sharePath);
                AddFileSystemBreadcrumbSegments(sharePath, location.Path);
            }
            MarkLastBreadcrumb();
            return;
        }

        // Paths under home are shown relative to Home, without the Computer crumb.
        if (IsSameOrDescendant(FileBrowserService.HomePath, location.Path))
        {
            AddFileSystemBreadcrumbSegments(FileBrowserService.HomePath, location.Path);
            MarkLastBreadcrumb();
            return;
        }

        // Among This PC entries containing the path, the longest path wins, so a more specific
        // entry such as C:\Data beats C:\ for C:\Data\x.
        AddFileBrowserBreadcrumb(FileBrowserService.ComputerDisplayName, "shell:ThisPC");
        FileBrowserEntry? rootDrive = _fileBrowserService.GetThisPcEntries()
            .Where(entry => entry.Kind == FileBrowserEntryKind.FileSystem && IsSameOrDescendant(entry.FullPath, location.Path))
            .OrderByDescending(entry => entry.FullPath.Length)
            .FirstOrDefault();
        if (rootDrive is not null)
        {
            AddFileBrowserBreadcrumb(rootDrive.Name, rootDrive.FullPath);
            AddFileSystemBreadcrumbSegments(rootDrive.FullPath, location.Path);
        }
        else
        {
            // With no matching This PC entry, the path's own root (for example C:\) becomes the
            // first crumb after Computer.
            string path = Path.GetPathRoot(location.Path) is { Length: > 0 } root ? root : location.Path;
            AddFileBrowserBreadcrumb(GetFileBrowserDisplayName(path), path);
            AddFileSystemBreadcrumbSegments(path, location.Path);
        }
        MarkLastBreadcrumb();
    }

    /// <summary>
    /// Each crumb's path is the running combination of segments. Example: base C:\ and target
    /// C:\Music\Jazz give relative Music\Jazz, producing Music at C:\Music and Jazz at
    /// C:\Music\Jazz.
    /// </summary>
    private void AddFileSystemBreadcrumbSegments(string basePath, string targetPath)
    {
        if (PathsEqual(basePath, targetPath)) return;
        string relative = Path.GetRelativePath(basePath, targetPath);
        // "." means the same folder; a rooted result means the paths share no root, so
        // GetRelativePath returned the target itself and no segments are added.
        if (relative == "." || Path.IsPathRooted(relative)) return;

        string currentPath = basePath;
        foreach (string segment in relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            currentPath = Path.Combine(currentPath, segment);
            AddFileBrowserBreadcrumb(segment, currentPath);
        }
    }

    /// <summary>
    /// The Home crumb has a null path, so its Id falls back to the home display name and is never
    /// null.
    /// </summary>
    private void AddFileBrowserBreadcrumb(string name, string? path) => BreadcrumbItems.Add(new BreadcrumbItemViewModel<TImage, TBrush>
    {
        Id = path ?? FileBrowserService.HomeDisplayName,
        Name = name,
        IsFileBrowserLocation = true,
        FileBrowserPath = path
    });

    private void MarkLastBreadcrumb()
    {
        // Every flag is cleared first, so only the final crumb ends up flagged whatever state the
        // crumbs held before.
        foreach (BreadcrumbItemViewModel<TImage, TBrush> item in BreadcrumbItems) item.IsLast = false;
        if (BreadcrumbItems.Count > 0) BreadcrumbItems[^1].IsLast = true;
    }

    /// <summary>
    /// CanNavigateFileBrowserUp is raised by hand, and commands are re-queried so their enabled
    /// state follows the new location.
    /// </summary>
    private void NotifyFileBrowserNavigationStateChanged()
    {
        OnPropertyChanged(nameof(CanNavigateFileBrowserUp));
        _ui.InvalidateCommands();
    }

    /// <summary>
    /// Address bar text: null maps to Home, the two shell locations map to their display names, and
    /// any other path is shown verbatim.
    /// </summary>
    private static string GetFileBrowserAddress(FileBrowserLocation location) => location.Path switch
    {
        null => FileBrowserService.HomeDisplayName,
        "shell:ThisPC" => FileBrowserService.ComputerDisplayName,
        "shell:Network" => "Network",
        _ => location.Path
    };

    /// <summary>
    /// Network computer paths drop their leading separators; other paths show their last segment,
    /// and a root such as C:\ has no file name, so the full path is returned.
    /// </summary>
    private static string GetFileBrowserDisplayName(string path)
    {
        if (string.Equals(path, "shell:ThisPC", StringComparison.OrdinalIgnoreCase)) return FileBrowserService.ComputerDisplayName;
        if (string.Equals(path, "shell:Network", StringComparison.OrdinalIgnoreCase)) return "Network";
        if (FileBrowserService.IsNetworkComputerPath(path))
            return path.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return string.IsNullOrWhiteSpace(name) ? path : name;
    }

    private void AddLocalPlaybackDevice(BrowsingSessionDeviceViewModel<TImage, TBrush> device)
    {
        // Devices are registered at most once by Id.
        if (LocalPlaybackDevices.Any(item => item.Id == device.Id)) return;
        // Both commands are bound to this device: one streams the file browser selection and is
        // enabled when that entry can play, the other streams the selected tree node and is
        // enabled when it can stream.
        device.StreamSelectionCommand = _ui.CreateCommand(
            _ => StreamSelectedContentToDevice(device),
            _ => SelectedFileBrowserEntry?.CanPlay ?? false);
        device.StreamTreeSelectionCommand = _ui.CreateCommand(
            _ => StreamSelectedTreeNodeToDevice(device),
            _ => SelectedNavNode?.CanStream ?? false);
        LocalPlaybackDevices.Add(device);
        // These properties depend on the device list, so their change notices are raised manually.
        OnPropertyChanged(nameof(HasLocalPlaybackDevices));
        OnPropertyChanged(nameof(ShowLocalStreamingControls));
        OnPropertyChanged(nameof(CanPlaySelectedContentItem));
        // Clears a leftover prompt such as the missing-device message once a device exists and the
        // selection is playable.
        if (SelectedFileBrowserEntry?.CanPlay == true) LocalPlaybackStatusText = string.Empty;
        _ui.InvalidateCommands();

        // The FileBrowser settings section is read first, with the LocalFiles section as a
        // fallback.
        string? persistedDevice = _userSettings.GetValue("MediaBrowser/FileBrowser", "PlaybackDeviceId")
            ?? _userSettings.GetValue("MediaBrowser/LocalFiles", "PlaybackDeviceId");
        // The first device added becomes selected; a later one replaces it only if its id matches
        // the persisted one.
        if (SelectedLocalPlaybackDevice == null || device.Id == persistedDevice)
            SelectedLocalPlaybackDevice = device;
    }

    private void OnBreadcrumbClicked(BreadcrumbItemViewModel<TImage, TBrush>? breadcrumb)
    {
        // The last crumb is the current location, so clicking it does nothing. File browser crumbs
        // navigate directly and tree-node crumbs jump to their node.
        if (breadcrumb == null || breadcrumb.IsLast) return;
        if (breadcrumb.IsFileBrowserLocation)
        {
            _ = NavigateFileBrowserAsync(new FileBrowserLocation(breadcrumb.FileBrowserPath));
            return;
        }
        if (breadcrumb.NavNode != null)
        {
            _ = NavigateToDeviceTreeNodeAsync(breadcrumb.NavNode);
            return;
        }

        // The pops needed equal the number of crumbs after the clicked one. Example: with 4
        // crumbs, clicking index 1 needs 2 pops, and if the stack holds at least 2 states
        // NavigateDeviceBack simply runs twice.
        int breadcrumbIndex = BreadcrumbItems.IndexOf(breadcrumb);
        int popsNeeded = BreadcrumbItems.Count - breadcrumbIndex - 1;
        if (popsNeeded <= _navigationStack.Count)
        {
            for (int i = 0; i < popsNeeded; i++)
                NavigateDeviceBack();
            return;
        }

        // The stack here is shorter than the trail, so popping is bounded by the stack's own
        // count.
        for (int i = 0; i < popsNeeded && _navigationStack.Count > 0; i++)
            _navigationStack.Pop();

        if (_navigationStack.Count > 0)
        {
            BrowseNavigationState<TImage, TBrush> previous = _navigationStack.Pop();
            BrowseResults.Clear();
            foreach (BrowseItemViewModel<TImage, TBrush> item in previous.Items)
                BrowseResults.Add(item);
            BreadcrumbItems.Clear();
            foreach (BreadcrumbItemViewModel<TImage, TBrush> b in previous.Breadcrumbs)
                BreadcrumbItems.Add(b);
        }
        else
        {
            // With no saved state left, the trail resets to a single crumb for the clicked entry
            // and that category is reloaded by its id.
            BreadcrumbItems.Clear();
            BreadcrumbItems.Add(new BreadcrumbItemViewModel<TImage, TBrush>
            {
                Id = breadcrumb.Id,
                Name = breadcrumb.Name,
                IsLast = true
            });
            _ = LoadBrowseCategoryAsync(breadcrumb.Id);
        }
        // Empty-state flags are recomputed from BrowseResults, and forward history is cleared
        // because jumping back starts a new branch.
        HasBrowseResults = BrowseResults.Count > 0;
        IsBrowseEmpty = BrowseResults.Count == 0;
        _navigationForwardStack.Clear();
        _ui.InvalidateCommands();
    }

    private async void OnBrowsePlayAction(BrowseItemViewModel<TImage, TBrush> item, PlaybackAction action)
    {
        // Items without a raw BrowseItem, or whose device fails CanControlDevice, are ignored.
        if (item?.BrowseItem == null || !CanControlDevice(item.AudioComponentId)) return;

        // Only the item's own device is marked busy for the duration of the call, and the finally
        // below releases it.
        var busyDeviceIds = new HashSet<string> { item.AudioComponentId };
        SetDevicesBusyState(busyDeviceIds, true);
        try
        {
            // Runs through the executor against the device's browse capability, using the session
            // token when a session exists.
            await _playbackExecutor.ExecuteAsync<IBrowseCapability>(
                item.AudioComponentId,
                (cap, token) => cap.PlayItemAsync(item.BrowseItem, action, token),
                _sessionCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            TrackMediaPlayback("browse", action, item.ItemType.ToString(), item.Ecosystem, "succeeded");
        }
        catch
        {
            // The exception is not rethrown; only failure telemetry is recorded.
            TrackMediaPlayback("browse", action, item.ItemType.ToString(), item.Ecosystem, "failed");
        }
        finally
        {
            SetDevicesBusyState(busyDeviceIds, false);
        }
    }

    private void ToggleView()
    {
        // IsListView is derived from IsGridView, so its change notice is raised alongside.
        IsGridView = !IsGridView;
        OnPropertyChanged(nameof(IsListView));
    }

    private BrowseItemViewModel<TImage, TBrush> MapToBrowseItemViewModel(BrowseItem item)
    {
        // Same component id fallback as CreateSourceFavorite; the resolved id is then used for the
        // favorite lookup.
        string audioComponentId = !string.IsNullOrWhiteSpace(item.AudioComponentId)
            ? item.AudioComponentId
            : SelectedNavNode?.AudioComponentId ?? string.Empty;

        // Only containers can be favorited, and their favorite state is read once here; null
        // artist and album become empty strings.
        return new BrowseItemViewModel<TImage, TBrush>
        {
            Id = item.Id,
            Name = item.Name,
            Artist = item.Artist ?? string.Empty,
            Album = item.Album ?? string.Empty,
            ImageUrl = item.ImageUrl,
            IsPlayable = item.IsPlayable,
            IsContainer = item.IsContainer,
            CanFavorite = item.IsContainer,
            IsFavorite = item.IsContainer && _browseSourceFavoritesService.IsFavorite(audioComponentId, item.Id),
            ItemType = item.Type,
            Ecosystem = item.Ecosystem,
            SourceDeviceName = item.SourceDeviceName,
            AudioComponentId = audioComponentId,
            IsLocalFile = false,
            BrowseItem = item
        };
    }

    private void OnSearchTextChanged()
    {
        // Every text change stops the timer; it restarts below only for non-blank text, so a burst
        // of typing keeps postponing it.
        _debounceTimer.Stop();
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            // Clearing the text cancels any running search and resets all search state on the
            // dispatcher.
            _searchCts?.Cancel();
            _dispatcherService.Invoke(() =>
            {
                SearchResultGroups.Clear();
                IsSearching = false;
                HasSearchResults = false;
                IsSearchEmpty = false;
                HasSearched = false;
                SearchStatusText = string.Empty;
            });
            return;
        }
        _debounceTimer.Start();
    }

    private async Task ExecuteSearchAsync()
    {
        string query = SearchText?.Trim();
        if (string.IsNullOrWhiteSpace(query)) return;

        // The old source is cancelled and disposed before a new one is made, so per-device
        // searches of an earlier query stop merging once this one starts.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        IsSearching = true;
        HasSearched = true;
        SearchStatusText = "Searching…";
        _dispatcherService.Invoke(() =>
        {
            SearchResultGroups.Clear();
            HasSearchResults = false;
            IsSearchEmpty = false;
        });

        try
        {
            // Included devices are connected first; only those with a search capability are then
            // searched and marked busy.
            await EnsureIncludedDevicesConnectedAsync(token).ConfigureAwait(false);
            var busyDeviceIds = GetIncludedDeviceIdsWithSearchCapability();
            SetDevicesBusyState(busyDeviceIds, true);

            // With no capable devices, an empty-state message is shown and no search runs.
            if (busyDeviceIds.Count == 0)
            {
                _usageTelemetry.Track("media-browser", "search-completed", "sources:0", result: "no-sources");
                _dispatcherService.Invoke(() =>
                {
                    IsSearching = false;
                    IsSearchEmpty = true;
                    HasSearchResults = false;
                    SearchStatusText = "No sources available to search";
                });
                return;
            }

            // A filter of None means no result type was chosen; busy state is released here
            // because no per-device search will run to clear it.
            SearchResultTypeFilter filter = BuildSearchFilter();
            if (filter == SearchResultTypeFilter.None)
            {
                _usageTelemetry.Track("media-browser", "search-completed", "sources:" + CountBucket(busyDeviceIds.Count) + ";filters:none", result: "no-filters");
                _dispatcherService.Invoke(() =>
                {
                    IsSearching = false;
                    IsSearchEmpty = true;
                    HasSearchResults = false;
                    SearchStatusText = "Select at least one result type to search";
                });
                SetDevicesBusyState(busyDeviceIds, false);
                return;
            }

            // Devices are searched in parallel, and each releases its own busy flag and merges its
            // own results, so results appear progressively.
            var tasks = busyDeviceIds.Select(id => SearchOneDeviceAsync(id, query, filter, token)).ToList();
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // A cancelled search leaves the final state to the search that replaced it.
            if (token.IsCancellationRequested) return;

            // Totals are counted on the dispatcher from the merged groups, with telemetry
            // recording bucketed counts and the filter name.
            _dispatcherService.Invoke(() =>
            {
                int total = SearchResultGroups.Sum(g => g.Items.Count);
                _usageTelemetry.Track("media-browser", "search-completed",
                    $"results:{CountBucket(total)};sources:{CountBucket(busyDeviceIds.Count)};filters:{FilterName(filter)}", result: "succeeded");
                HasSearchResults = total > 0;
                IsSearchEmpty = total == 0;
                IsSearching = false;
                SearchStatusText = total > 0 ? $"{total} result{(total != 1 ? "s" : "")} found" : "No results found";
            });
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure shows a retry message and an empty state.
            _usageTelemetry.Track("media-browser", "search-completed", result: "failed");
            _dispatcherService.Invoke(() =>
            {
                IsSearching = false;
                SearchStatusText = "Search failed – please try again";
                IsSearchEmpty = true;
                HasSearchResults = false;
            });
        }
    }

    /// <summary>
    /// Each device search is limited to 10 seconds through a linked token that also follows the
    /// overall search token. Errors, timeouts and cancellations from one device are dropped, so one
    /// failing source can't fail the whole search; the finally releases that device's busy flag
    /// even when it has no capability.
    /// </summary>
    private async Task SearchOneDeviceAsync(string audioComponentId, string query,
        SearchResultTypeFilter filter, CancellationToken token)
    {
        var singleDeviceBusy = new HashSet<string> { audioComponentId };
        try
        {
            var capability = _searchAggregator.GetSearchCapabilityFor(audioComponentId);
            if (capability == null) return;

            SearchResults results;
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
                results = await capability.SearchAsync(query, filter, timeoutCts.Token).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // Re-checks the outer token so a superseded search never merges stale results.
            if (token.IsCancellationRequested) return;
            _dispatcherService.Invoke(() => MergeSearchResults(results));
        }
        finally
        {
            SetDevicesBusyState(singleDeviceBusy, false);
        }
    }

    /// <summary>
    /// Runs on the dispatcher once per responding device, passing each result category with its
    /// title and glyph string to MergeGroup.
    /// </summary>
    private void MergeSearchResults(SearchResults results)
    {
        MergeGroup("Artists", "\uE77B", results.Artists);
        MergeGroup("Albums", "\uE93C", results.Albums);
        MergeGroup("Tracks", "\uEC4F", results.Tracks);
        MergeGroup("Playlists", "\uE8FD", results.Playlists);

        // Totals span every group merged so far; IsSearchEmpty stays false here, and the final
        // empty or found state is set by ExecuteSearchAsync once all devices finish.
        int total = SearchResultGroups.Sum(g => g.Items.Count);
        HasSearchResults = total > 0;
        IsSearchEmpty = false;
        if (total > 0) SearchStatusText = $"{total} result{(total != 1 ? "s" : "")} so far…";
    }
}
