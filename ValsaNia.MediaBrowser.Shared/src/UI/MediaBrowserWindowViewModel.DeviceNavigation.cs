/*
 * Drives navigation in the media browser's device tree: selecting nodes, lazily loading them,
 * showing their cached browse items, drilling into containers, and back, forward, up and home
 * history. A selection under the file-browser root goes to the file browser. Any other node goes
 * through ShowDeviceTreeNodeAsync, which rebuilds breadcrumbs from the parent chain and refills
 * BrowseResults from the node. History is two stacks of captured snapshots, _navigationStack for
 * back and _navigationForwardStack for forward; a new navigation clears the forward stack, and
 * back or forward push the current view onto the opposite stack before restoring. Category and
 * container loads share _browseCts, so starting one cancels the previous one, and they mark
 * devices busy while running and update collections through _dispatcherService.
 */
using System.ComponentModel;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel<TImage, TBrush> : BaseViewModel, IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
    // --- Navigation methods ---

    public async Task OnNavNodeSelectedAsync(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        // While either synchronizing flag is set, the selection change is ignored entirely:
        // SelectedNavNode is not updated and no telemetry or history is recorded.
        if (_isSynchronizingFileBrowserTree || _isSynchronizingDeviceTree)
            return;

        // The previous selection is read before it is overwritten so TrackDeviceTreeNavigation can
        // push a snapshot of it onto the back stack.
        MediaBrowserNavNodeViewModel<TImage, TBrush>? previousNode = SelectedNavNode;
        // SelectedNavNode is assigned even for null, Error or Placeholder nodes. Those return
        // right after, leaving the panels, results and history as they were.
        SelectedNavNode = node;

        if (node is null)
            return;

        if (node.Kind is MediaBrowserNavNodeKind.Error or MediaBrowserNavNodeKind.Placeholder)
            return;

        IsSearchPanelVisible = false;
        IsBrowsePanelVisible = true;

        // File-browser nodes bypass device history and ShowDeviceTreeNodeAsync; the file browser
        // handles their navigation.
        if (IsFileBrowserNode(node))
        {
            _usageTelemetry.Track(
                "media-browser",
                "browse-location-opened",
                "file-browser");
            IsFileBrowserVisible = true;
            await NavigateFileBrowserForNodeAsync(node);
            return;
        }

        // The label is the node kind in lower case, so a Device node is tracked as "device".
        _usageTelemetry.Track(
            "media-browser",
            "browse-location-opened",
            node.Kind.ToString().ToLowerInvariant());

        // History must be recorded before ShowDeviceTreeNodeAsync replaces BrowseResults and the
        // breadcrumbs, because the snapshot reads them as they stand and they still show the
        // previous node's view.
        TrackDeviceTreeNavigation(previousNode, node);

        // Device/Category: display cached data or lazy-load
        await ShowDeviceTreeNodeAsync(node);
    }

    /// <summary>
    /// Records one history step for a user selection. It pushes the previous view onto the back
    /// stack, or restarts history when there was no previous node or it was in the file browser,
    /// and clears the forward stack.
    /// </summary>
    private void TrackDeviceTreeNavigation(
        MediaBrowserNavNodeViewModel<TImage, TBrush>? previousNode,
        MediaBrowserNavNodeViewModel<TImage, TBrush> newNode)
    {
        // Reselecting the same node adds no history unless the view is currently below that node.
        // In that case selecting it again is a real move back up, so it is recorded.
        if (previousNode == newNode && !(previousNode is not null && IsBrowsingBelowTreeNode(previousNode)))
            return;

        // Restarting history here keeps the back stack from holding a snapshot whose selected node
        // is a file-browser node.
        if (previousNode is not null && !IsFileBrowserNode(previousNode))
            _navigationStack.Push(CaptureBrowseNavigationState(previousNode));
        else
            _navigationStack.Clear();

        // Any new navigation drops forward history. InvalidateCommands lets the back and forward
        // commands re-check whether they can run.
        _navigationForwardStack.Clear();
        _ui.InvalidateCommands();
    }

    /// <summary>
    /// Shows a device-tree node: hides search and file browser, clears the playback status,
    /// rebuilds breadcrumbs, loads the node if needed and fills BrowseResults. It records no
    /// history; callers do that first.
    /// </summary>
    private async Task ShowDeviceTreeNodeAsync(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        IsSearchPanelVisible = false;
        IsBrowsePanelVisible = true;
        IsFileBrowserVisible = false;
        LocalPlaybackStatusText = string.Empty;

        UpdateBreadcrumbsFromNode(node);

        // Lazy load: if expandable but not loaded yet, expand it
        if (node.IsExpandable && !node.IsLoaded)
        {
            // Awaited so AllBrowseItems is filled before PopulateBrowseResultsFromNode reads it.
            // If the node is still not loaded afterwards, the results show "Loading…".
            await ExpandNavNodeAsync(node);
        }

        PopulateBrowseResultsFromNode(node);

        _ui.InvalidateCommands();
    }

    /// <summary>
    /// Programmatic navigation used by Up, Home and favorites. Unlike TrackDeviceTreeNavigation it
    /// has no same-node check, so it records history even when the node is already selected.
    /// File-browser nodes are ignored.
    /// </summary>
    private async Task NavigateToDeviceTreeNodeAsync(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        if (IsFileBrowserNode(node))
            return;

        // Read before SelectDeviceTreeNode runs so the snapshot describes the view being left.
        MediaBrowserNavNodeViewModel<TImage, TBrush>? previousNode = SelectedNavNode;
        if (previousNode is not null && !IsFileBrowserNode(previousNode))
            _navigationStack.Push(CaptureBrowseNavigationState(previousNode));
        else
            _navigationStack.Clear();

        _navigationForwardStack.Clear();
        SelectDeviceTreeNode(node);

        await ShowDeviceTreeNodeAsync(node);
    }

    /// <summary>
    /// A node belongs to the file browser if it or any ancestor has kind FileBrowserRoot. The loop
    /// walks the Parent chain to the top, so its cost is the node's depth.
    /// </summary>
    private static bool IsFileBrowserNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        for (MediaBrowserNavNodeViewModel<TImage, TBrush>? current = node; current is not null; current = current.Parent)
        {
            if (current.Kind == MediaBrowserNavNodeKind.FileBrowserRoot)
                return true;
        }

        return false;
    }

    private void UpdateBreadcrumbsFromNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        // Build breadcrumb from tree path
        List<MediaBrowserNavNodeViewModel<TImage, TBrush>> pathParts = [];
        // Walking upward and inserting each node at index 0 gives root-first order. A track
        // container under Albums under a device yields [device, Albums, container].
        for (MediaBrowserNavNodeViewModel<TImage, TBrush>? cursor = node; cursor is not null; cursor = cursor.Parent)
        {
            pathParts.Insert(0, cursor);
        }

        BreadcrumbItems.Clear();
        for (int index = 0; index < pathParts.Count; index++)
        {
            MediaBrowserNavNodeViewModel<TImage, TBrush> part = pathParts[index];
            // The Id prefers ContainerId and falls back to AudioComponentId, which device root
            // nodes from AddDeviceTreeNode carry without a ContainerId. Only the final crumb gets
            // IsLast.
            BreadcrumbItems.Add(new BreadcrumbItemViewModel<TImage, TBrush>
            {
                Id = part.ContainerId ?? part.AudioComponentId,
                Name = part.DisplayName,
                NavNode = part,
                IsLast = index == pathParts.Count - 1,
            });
        }

        ContentTitle = node.DisplayName;
    }

    private void PopulateBrowseResultsFromNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        // Results come only from the node's cached AllBrowseItems; nothing is fetched here.
        BrowseResults.Clear();

        foreach (BrowseItem item in node.AllBrowseItems)
        {
            BrowseResults.Add(MapToBrowseItemViewModel(item));
        }

        HasBrowseResults = BrowseResults.Count > 0;
        // Empty is reported only once the node is loaded, so an unloaded node shows as loading
        // rather than empty.
        IsBrowseEmpty = BrowseResults.Count == 0 && node.IsLoaded;
        // An expandable node that is still unloaded counts as loading even when its own IsLoading
        // flag is false.
        IsLoading = node.IsLoading || (node.IsExpandable && !node.IsLoaded);
        // Status text: the item count when there are results, otherwise the node's message or "No
        // items found" once loaded, otherwise "Loading…".
        BrowseStatusText = BrowseResults.Count > 0
            ? $"{BrowseResults.Count} items"
            : node.IsLoaded
                ? (string.IsNullOrWhiteSpace(node.BrowseStatusMessage) ? "No items found" : node.BrowseStatusMessage)
                : "Loading…";
    }

    /// <summary>
    /// Adds one root node per device; a device whose Id already has a root node is ignored. The
    /// node starts with one placeholder child and takes its icon from the device's registration
    /// when one is found.
    /// </summary>
    private void AddDeviceTreeNode(BrowsingSessionDeviceViewModel<TImage, TBrush> device)
    {
        if (NavTreeNodes.Any(n => n.AudioComponentId == device.Id))
            return;

        var registration = _audioComponentRegistry.FindRegistrationById(device.Id);
        var node = new MediaBrowserNavNodeViewModel<TImage, TBrush>
        {
            DisplayName = device.DisplayName,
            SubTitle = device.Brand,
            IconGlyph = "\uE7F4",
            RegistrationIcon = _ui.DecodeImage(registration?.Icon),
            Kind = MediaBrowserNavNodeKind.Device,
            IsExpandable = true,
            AudioComponentId = device.Id,
            DeviceStatusColor = GetDeviceStatusColor(device.Status),
        };

        // Add placeholder for lazy loading
        node.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(node));

        NavTreeNodes.Add(node);

        // Keeps the status brush in step with the device: each Status change re-picks the brush
        // for the node.
        device.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BrowsingSessionDeviceViewModel<TImage, TBrush>.Status))
                node.DeviceStatusColor = GetDeviceStatusColor(device.Status);
        };
    }

    /// <summary>
    /// Only Connected, Connecting and NotConnected get their own brushes; any other status gets the
    /// last, default brush.
    /// </summary>
    private TBrush GetDeviceStatusColor(AudioComponentStatus status) => status switch
    {
        AudioComponentStatus.Connected => _ui.CreateBrush(46, 204, 113),      // Green
        AudioComponentStatus.Connecting => _ui.CreateBrush(243, 156, 18),     // Orange
        AudioComponentStatus.NotConnected => _ui.CreateBrush(231, 76, 60),    // Red/Crimson
        _ => _ui.CreateBrush(149, 165, 166),
    };

    /// <summary>
    /// Removes the first root node whose AudioComponentId matches with ordinal equality. Unknown
    /// ids do nothing.
    /// </summary>
    private void RemoveDeviceTreeNode(string audioComponentId)
    {
        MediaBrowserNavNodeViewModel<TImage, TBrush>? node = NavTreeNodes.FirstOrDefault(n => n.AudioComponentId == audioComponentId);
        if (node is not null)
            NavTreeNodes.Remove(node);
    }

    /// <summary>
    /// Radio and Genre share one glyph, and unlisted types fall back to the Track glyph.
    /// </summary>
    private static string GetIconGlyphForType(BrowseItemType type) => type switch
    {
        BrowseItemType.Artist => "\uE93C",
        BrowseItemType.Album => "\uE77B",
        BrowseItemType.Track => "\uE8D6",
        BrowseItemType.Playlist => "\uE8FD",
        BrowseItemType.Folder => "\uEC4F",
        BrowseItemType.Radio => "\uEC05",
        BrowseItemType.Genre => "\uEC05",
        _ => "\uE8D6",
    };

    /// <summary>
    /// Opens a saved source favorite. The source is found among root nodes by case-insensitive
    /// AudioComponentId; if it is not present, only the status text changes.
    /// </summary>
    private async Task NavigateToSourceFavoriteAsync(BrowseSourceFavorite favorite)
    {
        MediaBrowserNavNodeViewModel<TImage, TBrush>? root = NavTreeNodes.FirstOrDefault(node => string.Equals(node.AudioComponentId, favorite.AudioComponentId, StringComparison.OrdinalIgnoreCase));
        if (root is null)
        {
            BrowseStatusText = $"{favorite.Name} is unavailable because its source is not active.";
            return;
        }

        MediaBrowserNavNodeViewModel<TImage, TBrush>? favoriteNode = await ResolveSourceFavoriteNodeAsync(root, favorite);

        // No tree node matched, so the view is reset onto the source root with empty history and
        // results, and the container is browsed directly. BrowseIntoContainerAsync then pushes a
        // snapshot of this reset view, so Back returns to the root's breadcrumbs with an empty
        // list.
        if (favoriteNode is null)
        {
            IsSearchPanelVisible = false;
            IsBrowsePanelVisible = true;
            IsFileBrowserVisible = false;
            _navigationStack.Clear();
            _navigationForwardStack.Clear();
            SelectDeviceTreeNode(root);
            UpdateBreadcrumbsFromNode(root);
            BrowseResults.Clear();
            HasBrowseResults = false;
            IsBrowseEmpty = false;

            // A container item is built from the stored favorite fields, marked as a favorite, and
            // browsed by its ContainerId.
            BrowseItemViewModel<TImage, TBrush> container = new()
            {
                Id = favorite.ContainerId,
                Name = favorite.Name,
                ImageUrl = favorite.ImageUrl,
                IsContainer = true,
                ItemType = favorite.ItemType,
                Ecosystem = favorite.Ecosystem,
                SourceDeviceName = favorite.SourceDeviceName,
                AudioComponentId = favorite.AudioComponentId,
                CanFavorite = true,
                IsFavorite = true
            };

            await BrowseIntoContainerAsync(container);
            return;
        }

        await NavigateToDeviceTreeNodeAsync(favoriteNode);
        // The found node is expanded in the tree only when it is expandable, then the view is
        // asked to scroll it into view.
        favoriteNode.IsExpanded = favoriteNode.IsExpandable;
        NavNodeBringIntoViewRequested?.Invoke(favoriteNode);
    }

    /// <summary>
    /// Looks for the favorite's container in three steps, each ending at the first match: the tree
    /// as loaded, then again after expanding the source, then inside matching categories. It
    /// returns null when nothing matches or the item type has no preferred tag.
    /// </summary>
    private async Task<MediaBrowserNavNodeViewModel<TImage, TBrush>?> ResolveSourceFavoriteNodeAsync(MediaBrowserNavNodeViewModel<TImage, TBrush> root, BrowseSourceFavorite favorite)
    {
        // Protocol favorites live under the source category returned by the provider
        // (for example, Available Playlists). Expand the source first so those
        // cached protocol nodes are present and selectable.
        MediaBrowserNavNodeViewModel<TImage, TBrush>? directMatch = FindSourceNode(root, favorite.ContainerId);
        if (directMatch is not null)
            return directMatch;

        await ExpandNavNodeAsync(root);
        directMatch = FindSourceNode(root, favorite.ContainerId);
        if (directMatch is not null)
            return directMatch;

        // Item types mapped to None by GetPreferredCategoryTags skip the category search entirely.
        BrowseCategoryTag preferredTags = GetPreferredCategoryTags(favorite.ItemType);
        if (preferredTags == BrowseCategoryTag.None)
            return null;

        // Only categories whose tag overlaps the preferred flags are expanded, in tree order, and
        // the search stops at the first match. A Folder favorite, for example, searches both
        // Folders and Genres categories.
        foreach (MediaBrowserNavNodeViewModel<TImage, TBrush> categoryNode in root.Children.Where(node =>
            node.Kind == MediaBrowserNavNodeKind.Category &&
            node.Category is not null &&
            (node.Category.Tag & preferredTags) != BrowseCategoryTag.None))
        {
            await ExpandNavNodeAsync(categoryNode);

            directMatch = FindSourceNode(categoryNode, favorite.ContainerId);
            if (directMatch is not null)
                return directMatch;
        }

        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search with case-insensitive ContainerId matching; the first match in
    /// tree order wins. It searches only children already present and never loads anything.
    /// </summary>
    private static MediaBrowserNavNodeViewModel<TImage, TBrush>? FindSourceNode(MediaBrowserNavNodeViewModel<TImage, TBrush> node, string containerId)
    {
        if (string.Equals(node.ContainerId, containerId, StringComparison.OrdinalIgnoreCase))
            return node;

        foreach (MediaBrowserNavNodeViewModel<TImage, TBrush> child in node.Children)
        {
            MediaBrowserNavNodeViewModel<TImage, TBrush>? match = FindSourceNode(child, containerId);
            if (match is not null)
                return match;
        }

        return null;
    }

    /// <summary>
    /// Maps an item type to the category tags that may contain it. A Track maps to Folders, a Genre
    /// to Radio, and a Folder to Folders | Genres, so both kinds of category are searched.
    /// </summary>
    internal static BrowseCategoryTag GetPreferredCategoryTags(BrowseItemType itemType) => itemType switch
    {
        BrowseItemType.Track => BrowseCategoryTag.Folders,
        BrowseItemType.Album => BrowseCategoryTag.Albums,
        BrowseItemType.Playlist => BrowseCategoryTag.Playlists,
        BrowseItemType.Artist => BrowseCategoryTag.Artists,
        BrowseItemType.Folder => BrowseCategoryTag.Folders | BrowseCategoryTag.Genres,
        BrowseItemType.Radio => BrowseCategoryTag.Radio,
        BrowseItemType.Genre => BrowseCategoryTag.Radio,
        _ => BrowseCategoryTag.None,
    };

    /// <summary>
    /// Loads one category across every included device with browse capability. All matching root
    /// categories are browsed in parallel for their first page of 50 items. Results are appended as
    /// each finishes, so their order follows completion order.
    /// </summary>
    private async Task LoadBrowseCategoryAsync(string categoryId)
    {
        // Cancelling the shared source stops any earlier category or container load; its token
        // checks then drop its late results.
        _browseCts?.Cancel();
        _browseCts?.Dispose();
        _browseCts = new CancellationTokenSource();
        CancellationToken token = _browseCts.Token;

        IsLoading = true;
        HasBrowseResults = false;
        IsBrowseEmpty = false;
        BrowseStatusText = "Loading…";

        HashSet<string> busyDeviceIds = GetIncludedDeviceIdsWithBrowseCapability();
        SetDevicesBusyState(busyDeviceIds, isBusy: true);

        // List changes go through the dispatcher because code after ConfigureAwait(false) may
        // resume on another thread.
        _dispatcherService.Invoke(() => BrowseResults.Clear());

        var pendingDeviceIds = new HashSet<string>(busyDeviceIds);
        int totalItems = 0;

        try
        {
            await EnsureIncludedDevicesConnectedAsync(token).ConfigureAwait(false);

            HashSet<string> excluded = GetExcludedDeviceIds();
            var categories = await _browseAggregator.GetRootCategoriesAsync(token, excludedDeviceIds: excluded).ConfigureAwait(false);
            if (token.IsCancellationRequested) return;

            // categoryId can be a tag name, a category Id or a category Name, all matched
            // case-insensitively. "Albums" would parse to the Albums flag and select every
            // category whose Tag contains it. Text that is not a tag name leaves only the Id and
            // Name checks.
            BrowseCategoryTag tagEnum = Enum.TryParse<BrowseCategoryTag>(categoryId, ignoreCase: true, out var tag) ? tag : BrowseCategoryTag.None;
            var tasks = categories
                .Where(c => (tagEnum != BrowseCategoryTag.None && c.Tag.HasFlag(tagEnum)) ||
                            c.Id.Equals(categoryId, StringComparison.OrdinalIgnoreCase) ||
                            c.Name.Equals(categoryId, StringComparison.OrdinalIgnoreCase))
                .ToList()
                .Select(async category =>
                {
                    try
                    {
                        BrowseResult result = await _browseAggregator.BrowseAsync(
                            category.AudioComponentId, category.Id, page: 0, pageSize: 50, cancellationToken: token).ConfigureAwait(false);
                        if (token.IsCancellationRequested) return;

                        List<BrowseItemViewModel<TImage, TBrush>> items = result.Items.Select(MapToBrowseItemViewModel).ToList();
                        _dispatcherService.Invoke(() =>
                        {
                            foreach (BrowseItemViewModel<TImage, TBrush> item in items)
                            {
                                BrowseResults.Add(item);
                            }

                            totalItems += items.Count;
                            HasBrowseResults = BrowseResults.Count > 0;
                            IsBrowseEmpty = false;
                            BrowseStatusText = $"{BrowseResults.Count} items";
                        });
                    }
                    finally
                    {
                        // In a finally, so a device's busy state clears as soon as its own
                        // category finishes, fails or is cancelled. Removing it from
                        // pendingDeviceIds leaves the outer finally to clear only devices whose
                        // tasks never reached this point.
                        SetDevicesBusyState(new HashSet<string> { category.AudioComponentId }, isBusy: false);
                        pendingDeviceIds.Remove(category.AudioComponentId);
                    }
                })
                .ToList();

            // WhenAll rethrows a failure from any category, so one failing device sends the whole
            // load to the generic catch. Items already added by other devices stay in
            // BrowseResults.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            if (token.IsCancellationRequested) return;

            _dispatcherService.Invoke(() =>
            {
                IsLoading = false;
                HasBrowseResults = BrowseResults.Count > 0;
                IsBrowseEmpty = BrowseResults.Count == 0;
                BrowseStatusText = BrowseResults.Count > 0 ? $"{BrowseResults.Count} items" : "No items found";
            });
        }
        catch (OperationCanceledException)
        {
            // Expected when a new category was selected before results arrived.
        }
        catch
        {
            _dispatcherService.Invoke(() =>
            {
                IsLoading = false;
                IsBrowseEmpty = true;
                BrowseStatusText = "Failed to load – please try again";
            });
        }
        finally
        {
            // Clears busy devices with no matching category, or all of them if the load failed
            // before the category tasks started.
            if (pendingDeviceIds.Count > 0)
            {
                SetDevicesBusyState(pendingDeviceIds, isBusy: false);
            }
        }
    }

    /// <summary>
    /// Drills into a container on one device and shows its first page of 50 items. The current view
    /// is pushed onto the back stack before anything changes, so Back restores the list as it was.
    /// </summary>
    private async Task BrowseIntoContainerAsync(BrowseItemViewModel<TImage, TBrush> container)
    {
        _browseCts?.Cancel();
        _browseCts?.Dispose();
        _browseCts = new CancellationTokenSource();
        CancellationToken token = _browseCts.Token;

        _navigationStack.Push(CaptureBrowseNavigationState());
        _navigationForwardStack.Clear();
        _ui.InvalidateCommands();

        IsLoading = true;
        HasBrowseResults = false;
        IsBrowseEmpty = false;
        BrowseStatusText = "Loading…";

        // The busy state covers just this container's device and is cleared in the finally block,
        // whatever the outcome.
        var busyDeviceIds = new HashSet<string> { container.AudioComponentId };
        SetDevicesBusyState(busyDeviceIds, isBusy: true);

        // Only the new crumb is marked last. It has no NavNode, since the container is not a tree
        // node.
        foreach (BreadcrumbItemViewModel<TImage, TBrush> crumb in BreadcrumbItems)
            crumb.IsLast = false;
        BreadcrumbItems.Add(new BreadcrumbItemViewModel<TImage, TBrush> { Id = container.Id, Name = container.Name, IsLast = true });

        try
        {
            await EnsureDeviceConnectedAsync(container.AudioComponentId, token).ConfigureAwait(false);

            BrowseResult result = await _browseAggregator.BrowseAsync(
                container.AudioComponentId, container.Id, page: 0, pageSize: 50, cancellationToken: token).ConfigureAwait(false);

            // A superseded browse returns here, leaving the list untouched.
            if (token.IsCancellationRequested) return;

            // The old list is replaced only on success. On failure the previous results stay
            // visible while the status shows the error and IsBrowseEmpty is true.
            _dispatcherService.Invoke(() =>
            {
                BrowseResults.Clear();
                foreach (BrowseItem item in result.Items)
                {
                    BrowseResults.Add(MapToBrowseItemViewModel(item));
                }

                HasBrowseResults = BrowseResults.Count > 0;
                IsBrowseEmpty = BrowseResults.Count == 0;
                IsLoading = false;
                BrowseStatusText = BrowseResults.Count > 0 ? $"{BrowseResults.Count} items" : (string.IsNullOrWhiteSpace(result.StatusMessage) ? "No items found" : result.StatusMessage);
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _dispatcherService.Invoke(() =>
            {
                IsLoading = false;
                IsBrowseEmpty = true;
                BrowseStatusText = "Failed to load – please try again";
            });
        }
        finally
        {
            SetDevicesBusyState(busyDeviceIds, isBusy: false);
        }
    }

    // --- Navigation history methods ---

    private void NavigateBack()
    {
        // While the file browser is shown, Back uses its own history. That task is started and not
        // awaited.
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserBackAsync();
            return;
        }

        NavigateDeviceBack();
    }

    private void NavigateForward()
    {
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserForwardAsync();
            return;
        }

        if (_navigationForwardStack.Count == 0)
            return;

        // The in-flight load is cancelled so late results cannot overwrite the restored view.
        // IsLoading is reset because a cancelled load returns without clearing it.
        _browseCts?.Cancel();
        IsLoading = false;
        _navigationStack.Push(CaptureBrowseNavigationState());
        RestoreBrowseNavigationState(_navigationForwardStack.Pop());
        _ui.InvalidateCommands();
    }

    /// <summary>
    /// Below a tree node, inside a drilled container, Up acts as Back. Otherwise it selects the
    /// parent through NavigateToDeviceTreeNodeAsync, which records history. A root node with
    /// nothing drilled does nothing.
    /// </summary>
    private void NavigateUp()
    {
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserUpAsync();
            return;
        }

        MediaBrowserNavNodeViewModel<TImage, TBrush>? selected = SelectedNavNode;
        if (selected is null)
            return;

        if (IsBrowsingBelowTreeNode(selected))
        {
            NavigateDeviceBack();
            return;
        }

        if (selected.Parent is not null)
        {
            _ = NavigateToDeviceTreeNodeAsync(selected.Parent);
        }
    }

    /// <summary>
    /// Home goes to the root of the selected node's tree, unless that root is already selected and
    /// nothing is drilled into.
    /// </summary>
    private void NavigateHome()
    {
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserAsync(FileBrowserLocation.Home, true);
            return;
        }

        MediaBrowserNavNodeViewModel<TImage, TBrush>? selected = SelectedNavNode;
        if (selected is null)
            return;

        MediaBrowserNavNodeViewModel<TImage, TBrush> treeRoot = GetTreeRoot(selected);
        if (treeRoot != selected || IsBrowsingBelowTreeNode(selected))
        {
            _ = NavigateToDeviceTreeNodeAsync(treeRoot);
        }
    }

    private void NavigateDeviceBack()
    {
        if (_navigationStack.Count == 0)
            return;

        // As in NavigateForward, the pending load is cancelled and IsLoading reset before the
        // snapshot is restored.
        _browseCts?.Cancel();
        IsLoading = false;
        _navigationForwardStack.Push(CaptureBrowseNavigationState());
        RestoreBrowseNavigationState(_navigationStack.Pop());
        _ui.InvalidateCommands();
    }

    /// <summary>
    /// Snapshots the view: the current results are copied into a new collection, so later clears of
    /// BrowseResults leave history intact. The optional node lets TrackDeviceTreeNavigation record
    /// the previous node after SelectedNavNode has already changed.
    /// </summary>
    private BrowseNavigationState<TImage, TBrush> CaptureBrowseNavigationState(MediaBrowserNavNodeViewModel<TImage, TBrush>? selectedNavNode = null)
        => new()
        {
            Items = [.. BrowseResults],
            Breadcrumbs = [.. BreadcrumbItems.Select(CloneBreadcrumb)],
            SelectedNavNode = selectedNavNode ?? SelectedNavNode,
        };

    /// <summary>
    /// Breadcrumbs are copied because BrowseIntoContainerAsync later sets IsLast to false on the
    /// live crumbs. Copying keeps each snapshot's last-crumb marking as it was, while NavNode stays
    /// a shared reference.
    /// </summary>
    private static BreadcrumbItemViewModel<TImage, TBrush> CloneBreadcrumb(BreadcrumbItemViewModel<TImage, TBrush> breadcrumb)
        => new()
        {
            Id = breadcrumb.Id,
            Name = breadcrumb.Name,
            IsFileBrowserLocation = breadcrumb.IsFileBrowserLocation,
            FileBrowserPath = breadcrumb.FileBrowserPath,
            NavNode = breadcrumb.NavNode,
            IsLast = breadcrumb.IsLast,
        };
}
