/*
 * Drives navigation in the media browser's device tree and browse panel. It adds and removes
 * device tree nodes, loads category and container listings through the browse aggregator, and
 * opens saved source favorites. Back, forward, up and home are sent to the file browser while it
 * is visible; otherwise they use back and forward stacks of captured browse snapshots. The shared
 * state is _navigationStack, _navigationForwardStack, _browseCts, BrowseResults, BreadcrumbItems
 * and SelectedNavNode. A new navigation captures the current view before changing it and clears
 * the forward stack. Each load replaces _browseCts, so only the latest load writes results.
 */
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Controls;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel : BaseViewModel,
    IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<ValsaNia.Contracts.Features.FavoriteDevices.Notifications.FavoriteDeviceAddedNotification>,
    INotificationListner<ValsaNia.Contracts.Features.FavoriteDevices.Notifications.FavoriteDeviceRemovedNotification>
{
    /// <summary>
    /// Adds to back history only when the previous selection was a device tree node. Coming from
    /// the file browser, or from no selection, the device history is reset instead, because the
    /// file browser keeps its own stacks. Any new navigation clears the forward stack.
    /// </summary>
    private async Task NavigateToDeviceTreeNodeAsync(MediaBrowserNavNodeViewModel node)
    {
        // Nodes under the file browser root are not handled here, so device history is left
        // untouched for them.
        if (IsFileBrowserNode(node))
        {
            return;
        }
        if (SelectedNavNode is { } previous && !IsFileBrowserNode(previous))
        {
            // The previous node is passed explicitly, so the snapshot records the node being left
            // rather than the one about to be selected.
            _navigationStack.Push(CaptureBrowseNavigationState(previous));
        }
        else
        {
            _navigationStack.Clear();
        }
        _navigationForwardStack.Clear();
        SelectDeviceTreeNode(node);
        await ShowDeviceTreeNodeAsync(node).ConfigureAwait(true);
    }

    /// <summary>
    /// Walks up the Parent chain and returns true if the node itself or any ancestor is the file
    /// browser root. A folder two levels below that root returns true on the third step, and a
    /// device node with no such ancestor ends at null and returns false.
    /// </summary>
    private static bool IsFileBrowserNode(MediaBrowserNavNodeViewModel node)
    {
        for (var current = node; current is not null; current = current.Parent)
        {
            if (current.Kind == MediaBrowserNavNodeKind.FileBrowserRoot)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walking parents and inserting each at the front orders the chain root first. For Device &gt;
    /// Albums &gt; X the breadcrumbs read Device, Albums, X, and only X gets IsLast.
    /// </summary>
    private void UpdateBreadcrumbsFromNode(MediaBrowserNavNodeViewModel node)
    {
        var chain = new List<MediaBrowserNavNodeViewModel>();
        for (var current = node; current is not null; current = current.Parent)
        {
            chain.Insert(0, current);
        }

        BreadcrumbItems.Clear();
        for (var i = 0; i < chain.Count; i++)
        {
            BreadcrumbItems.Add(new BreadcrumbItemViewModel
            {
                Id = chain[i].ContainerId ?? chain[i].AudioComponentId,
                Name = chain[i].DisplayName,
                NavNode = chain[i],
                IsLast = i == chain.Count - 1
            });
        }

        ContentTitle = node.DisplayName;
    }

    /// <summary>
    /// Fills the panel from the node's already cached AllBrowseItems without fetching anything, so
    /// its flags reflect how far that node has loaded.
    /// </summary>
    private void PopulateBrowseResultsFromNode(MediaBrowserNavNodeViewModel node)
    {
        BrowseResults.Clear();
        foreach (var item in node.AllBrowseItems)
        {
            BrowseResults.Add(MapToBrowseItemViewModel(item));
        }

        HasBrowseResults = BrowseResults.Count > 0;
        // An unloaded node is not reported as empty, which keeps the empty state from flashing
        // before its children arrive.
        IsBrowseEmpty = BrowseResults.Count == 0 && node.IsLoaded;
        IsLoading = node.IsLoading || (node.IsExpandable && !node.IsLoaded);
        // With 12 items and message "Partial" this gives "12 items. Partial". With no items and
        // the node loaded it gives the message, or "No items found" if there is none. With no
        // items and the node not loaded it gives "Loading…".
        BrowseStatusText = BrowseResults.Count > 0
            ? string.IsNullOrWhiteSpace(node.BrowseStatusMessage)
                ? $"{BrowseResults.Count} items"
                : $"{BrowseResults.Count} items. {node.BrowseStatusMessage}"
            : node.IsLoaded
                ? string.IsNullOrWhiteSpace(node.BrowseStatusMessage) ? "No items found" : node.BrowseStatusMessage
                : "Loading…";
    }

    private void AddDeviceTreeNode(BrowsingSessionDeviceViewModel device)
    {
        // Device ids already in the tree are skipped, so adding the same device twice leaves a
        // single node.
        if (NavTreeNodes.Any(n => n.AudioComponentId == device.Id))
        {
            return;
        }

        var registration = _audioComponentRegistry.FindRegistrationById(device.Id);
        var node = new MediaBrowserNavNodeViewModel
        {
            DisplayName = device.DisplayName,
            SubTitle = device.Brand,
            IconGlyph = "\uE7F4",
            RegistrationIcon = registration?.Icon,
            Kind = MediaBrowserNavNodeKind.Device,
            IsExpandable = true,
            AudioComponentId = device.Id,
            DeviceStatusColor = GetDeviceStatusColor(device.Status)
        };
        // A child is added to the expandable device node before its real children are loaded.
        node.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(node));
        NavTreeNodes.Add(node);

        // The handler captures this node, so the status brush follows the device's later Status
        // changes.
        device.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BrowsingSessionDeviceViewModel.Status))
            {
                node.DeviceStatusColor = GetDeviceStatusColor(device.Status);
            }
        };
    }

    /// <summary>
    /// Creates a new brush on every call. Any status not listed, including values added later,
    /// falls through to gray.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush GetDeviceStatusColor(AudioComponentStatus status) =>
        status switch
        {
            AudioComponentStatus.Connected => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(46, 204, 113)),    // Green
            AudioComponentStatus.WaitingForReconnection => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(243, 156, 18)),    // Amber
            AudioComponentStatus.Disconnected => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(231, 76, 60)),     // Red
            _ => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(149, 165, 166))    // Gray
        };

    /// <summary>
    /// Removes only the first root with an exactly equal id and does nothing when none matches.
    /// </summary>
    private void RemoveDeviceTreeNode(string audioComponentId)
    {
        var node = NavTreeNodes.FirstOrDefault(n => n.AudioComponentId == audioComponentId);
        if (node is not null)
        {
            NavTreeNodes.Remove(node);
        }
    }

    /// <summary>
    /// Container and Folder share one glyph. Types not listed fall back to the same glyph as Genre.
    /// </summary>
    private static string GetIconGlyphForType(BrowseItemType type) => type switch
    {
        BrowseItemType.Artist => "\uE93C",
        BrowseItemType.Album => "\uE77B",
        BrowseItemType.Genre => "\uE8D6",
        BrowseItemType.Playlist => "\uE8FD",
        BrowseItemType.Track => "\uEC4F",
        BrowseItemType.Container or BrowseItemType.Folder => "\uEC05",
        BrowseItemType.Unknown => "\uF12B",
        _ => "\uE8D6"
    };

    // -------------------------------------------------------------------------
    // Source quick-access navigation
    // -------------------------------------------------------------------------

    private async Task NavigateToSourceFavoriteAsync(BrowseSourceFavorite favorite)
    {
        // The source root is matched ignoring case, and the favorite can only open while its
        // source device has a node in the tree.
        var root = NavTreeNodes.FirstOrDefault(node => string.Equals(node.AudioComponentId, favorite.AudioComponentId, StringComparison.OrdinalIgnoreCase));
        if (root is null)
        {
            // Only the status text changes here; selection, history and results stay as they were.
            BrowseStatusText = $"{favorite.Name} is unavailable because its source is not active.";
            return;
        }

        var favoriteNode = await ResolveSourceFavoriteNodeAsync(root, favorite).ConfigureAwait(true);
        if (favoriteNode is not null)
        {
            await NavigateToDeviceTreeNodeAsync(favoriteNode).ConfigureAwait(true);
            // Once selected, the node is expanded if it can be and the view is asked to scroll it
            // into view.
            favoriteNode.IsExpanded = favoriteNode.IsExpandable;
            NavNodeBringIntoViewRequested?.Invoke(favoriteNode);
            return;
        }

        // This is the fallback when the favorite is not found in the tree. It shows the device
        // browse panel, resets both history stacks and selects the source root, then browses the
        // container directly.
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

        // BrowseIntoContainerAsync pushes the current view before loading, so after the reset
        // above Back leads to the source root with an empty result list.
        await BrowseIntoContainerAsync(new BrowseItemViewModel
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
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Finds a saved favorite below its source node, expanding the source node and the
    /// category branches that match the favorite's item type as needed.
    /// </summary>
    private async Task<MediaBrowserNavNodeViewModel?> ResolveSourceFavoriteNodeAsync(
        MediaBrowserNavNodeViewModel root,
        BrowseSourceFavorite favorite)
    {
        // Searches in three stages of growing cost: the tree as already loaded, then the tree
        // after expanding the root, then only the category nodes whose tags overlap the favorite's
        // preferred tags, expanded one at a time until a match is found.
        var favoriteNode = FindSourceNode(root, favorite.ContainerId);
        if (favoriteNode is not null)
        {
            return favoriteNode;
        }

        await ExpandNavNodeAsync(root).ConfigureAwait(true);
        favoriteNode = FindSourceNode(root, favorite.ContainerId);
        if (favoriteNode is not null)
        {
            return favoriteNode;
        }

        var preferredTags = GetPreferredCategoryTags(favorite.ItemType);
        // Item types with no preferred category, such as Track, stop after the root expansion and
        // return null.
        if (preferredTags == BrowseCategoryTag.None)
        {
            return null;
        }

        // Flags are tested by overlap. An Unknown favorite maps to Genres|Songs, so a category
        // tagged with either one is expanded.
        foreach (var categoryNode in root.Children.Where(node =>
            node.Kind == MediaBrowserNavNodeKind.Category &&
            node.Category is not null &&
            (node.Category.Tag & preferredTags) != BrowseCategoryTag.None))
        {
            await ExpandNavNodeAsync(categoryNode).ConfigureAwait(true);
            favoriteNode = FindSourceNode(categoryNode, favorite.ContainerId);
            if (favoriteNode is not null)
            {
                return favoriteNode;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first and pre-order, ignoring case. The node itself is checked before its children,
    /// and the first match found wins.
    /// </summary>
    private static MediaBrowserNavNodeViewModel? FindSourceNode(
        MediaBrowserNavNodeViewModel node,
        string containerId)
    {
        if (string.Equals(node.ContainerId, containerId, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            if (FindSourceNode(child, containerId) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps an item type to the category flags where it is likely to be listed. Track and any type
    /// not listed give None.
    /// </summary>
    internal static BrowseCategoryTag GetPreferredCategoryTags(BrowseItemType itemType) =>
        itemType switch
        {
            BrowseItemType.Artist => BrowseCategoryTag.Artists,
            BrowseItemType.Album => BrowseCategoryTag.Albums,
            BrowseItemType.Playlist => BrowseCategoryTag.Playlists,
            BrowseItemType.Genre => BrowseCategoryTag.Genres,
            BrowseItemType.Unknown => BrowseCategoryTag.Genres | BrowseCategoryTag.Songs,
            BrowseItemType.Container or BrowseItemType.Folder => BrowseCategoryTag.Folders,
            _ => BrowseCategoryTag.None
        };

    // -------------------------------------------------------------------------
    // Browse navigation
    // -------------------------------------------------------------------------

    private async Task LoadBrowseCategoryAsync(string categoryId)
    {
        // Cancels and disposes the previous load's source, so a superseded load stops and cannot
        // write its results. The token is copied locally, so this run checks its own cancellation
        // even after _browseCts is replaced.
        _browseCts?.Cancel();
        _browseCts?.Dispose();
        _browseCts = new CancellationTokenSource();
        var token = _browseCts.Token;

        IsLoading = true;
        HasBrowseResults = false;
        IsBrowseEmpty = false;
        BrowseStatusText = "Loading…";

        // Mark all included connected devices as busy while loading
        var includedDeviceIds = GetIncludedDeviceIdsWithBrowseCapability();
        SetDevicesBusyState(includedDeviceIds, isBusy: true);

        // The awaits below use ConfigureAwait(false), so every change to bound collections and
        // flags from here on goes through the dispatcher.
        _dispatcherService.Invoke(() => BrowseResults.Clear());

        // Devices whose busy flag has not yet been cleared are tracked here, so the outer finally
        // can release any that no per-category finally reached, such as after a failure before the
        // categories are browsed.
        var pendingDeviceIds = new HashSet<string>(includedDeviceIds);
        var totalItems = 0;

        try
        {
            await EnsureIncludedDevicesConnectedAsync(token).ConfigureAwait(false);
            var excluded = GetExcludedDeviceIds();
            // Devices listed by GetExcludedDeviceIds are passed to the aggregator.
            var categories = await _browseAggregator.GetRootCategoriesAsync(token, excluded).ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Categories are matched by tag, by ID or by name.
            var tagEnum = Enum.TryParse<BrowseCategoryTag>(
                categoryId,
                ignoreCase: true,
                out var parsedTag) ? parsedTag : BrowseCategoryTag.None;
            var selectedCategories = categories
                .Where(c => tagEnum != BrowseCategoryTag.None && c.Tag.HasFlag(tagEnum) ||
                    c.Id.Equals(categoryId, StringComparison.OrdinalIgnoreCase) ||
                    c.Name.Equals(categoryId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Browse each selected category in parallel; UI updates remain funnelled through
            // dispatcherService within the loop.
            await Task.WhenAll(selectedCategories.Select(async category =>
            {
                try
                {
                    // Each selected category is requested with the fixed arguments 0 and 50.
                    var result = await _browseAggregator.BrowseAsync(
                        category.AudioComponentId,
                        category.Id,
                        0,
                        50,
                        token).ConfigureAwait(false);

                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    var items = result.Items.Select(MapToBrowseItemViewModel).ToList();
                    // Items are mapped off the UI thread and appended on the dispatcher. Results
                    // from different categories appear in the order their requests complete.
                    _dispatcherService.Invoke(() =>
                    {
                        foreach (var item in items)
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
                    // The finally releases the category's device even if the browse throws. The
                    // pending set is locked because these lambdas can finish concurrently.
                    SetDevicesBusyState(new HashSet<string> { category.AudioComponentId }, isBusy: false);
                    lock (pendingDeviceIds)
                    {
                        pendingDeviceIds.Remove(category.AudioComponentId);
                    }
                }
            })).ConfigureAwait(false);

            if (token.IsCancellationRequested)
            {
                return;
            }

            // The final counts are set only once every category has completed and the load has not
            // been superseded.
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
        }
        catch
        {
            // Any error other than cancellation shows a failure message. Cancellation is swallowed
            // so that the newer load owns the UI.
            _dispatcherService.Invoke(() =>
            {
                IsLoading = false;
                IsBrowseEmpty = true;
                BrowseStatusText = "Failed to load – please try again";
            });
        }
        finally
        {
            if (pendingDeviceIds.Count > 0)
            {
                SetDevicesBusyState(pendingDeviceIds, isBusy: false);
            }
        }
    }

    /// <summary>
    /// Pushes a snapshot before any change, so Back returns to the listing the container was opened
    /// from. The requery call lets command availability pick up the new back entry.
    /// </summary>
    private async Task BrowseIntoContainerAsync(BrowseItemViewModel container)
    {
        _browseCts?.Cancel();
        _browseCts?.Dispose();
        _browseCts = new CancellationTokenSource();
        var token = _browseCts.Token;

        // capture current state as a single unit before pushing it
        _navigationStack.Push(CaptureBrowseNavigationState());
        _navigationForwardStack.Clear();
        CommandManager.InvalidateRequerySuggested();

        IsLoading = true;
        HasBrowseResults = false;
        IsBrowseEmpty = false;
        BrowseStatusText = "Loading…";

        // Mark only the device that owns this container as busy
        var busyDeviceIds = new HashSet<string> { container.AudioComponentId };
        SetDevicesBusyState(busyDeviceIds, isBusy: true);

        // The new breadcrumb has no NavNode, and earlier items lose IsLast. The snapshot just
        // pushed holds cloned breadcrumbs, so these flag changes do not alter it.
        foreach (var item in BreadcrumbItems)
        {
            item.IsLast = false;
        }
        BreadcrumbItems.Add(new BreadcrumbItemViewModel
        {
            Id = container.Id,
            Name = container.Name,
            IsLast = true
        });

        try
        {
            // Only the container's owning device is connected and marked busy, unlike the category
            // load, which covers all included devices.
            await EnsureDeviceConnectedAsync(container.AudioComponentId, token).ConfigureAwait(false);
            var result = await _browseAggregator.BrowseAsync(
                container.AudioComponentId,
                container.Id,
                0,
                50,
                token).ConfigureAwait(false);

            if (token.IsCancellationRequested)
            {
                return;
            }

            _dispatcherService.Invoke(() =>
            {
                // Old results are replaced only when the new listing arrives.
                BrowseResults.Clear();
                foreach (var item in result.Items)
                {
                    BrowseResults.Add(MapToBrowseItemViewModel(item));
                }

                HasBrowseResults = BrowseResults.Count > 0;
                IsBrowseEmpty = BrowseResults.Count == 0;
                IsLoading = false;
                BrowseStatusText = BrowseResults.Count > 0
                    ? string.IsNullOrWhiteSpace(result.StatusMessage)
                        ? $"{BrowseResults.Count} items"
                        : $"{BrowseResults.Count} items. {result.StatusMessage}"
                    : string.IsNullOrWhiteSpace(result.StatusMessage) ? "No items found" : result.StatusMessage;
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
            // Releases the owning device's busy flag on success, failure and cancellation alike.
            SetDevicesBusyState(busyDeviceIds, isBusy: false);
        }
    }

    private void NavigateBack()
    {
        if (IsFileBrowserVisible)
        {
            NavigateFileBrowserBackAsync();
            return;
        }

        NavigateDeviceBack();
    }

    private void NavigateForward()
    {
        if (IsFileBrowserVisible)
        {
            NavigateFileBrowserForwardAsync();
            return;
        }

        if (_navigationForwardStack.Count == 0)
        {
            return;
        }

        // Cancels any load still running so it cannot overwrite the restored view. IsLoading is
        // reset here because a cancelled load returns without clearing it. The current view goes
        // onto the back stack before the forward entry is restored.
        _browseCts?.Cancel();
        IsLoading = false;
        _navigationStack.Push(CaptureBrowseNavigationState());
        RestoreBrowseNavigationState(_navigationForwardStack.Pop());
        CommandManager.InvalidateRequerySuggested();
    }

    private void NavigateUp()
    {
        // While the file browser is visible, Up belongs to it.
        if (IsFileBrowserVisible)
        {
            NavigateFileBrowserUpAsync();
            return;
        }

        if (SelectedNavNode is null)
        {
            return;
        }

        // If a container below the selected tree node is shown, Up is the same as Back. Otherwise
        // it moves to the parent tree node, which records history like any tree navigation.
        if (IsBrowsingBelowTreeNode(SelectedNavNode))
        {
            NavigateDeviceBack();
        }
        else if (SelectedNavNode.Parent is not null)
        {
            _ = NavigateToDeviceTreeNodeAsync(SelectedNavNode.Parent);
        }
    }

    private void NavigateHome()
    {
        if (IsFileBrowserVisible)
        {
            _ = NavigateFileBrowserAsync(FileBrowserLocation.Home, true);
            return;
        }

        if (SelectedNavNode is null)
        {
            return;
        }

        // Navigates only when the selection is not already the root's own listing.
        var root = GetTreeRoot(SelectedNavNode);
        if (root != SelectedNavNode || IsBrowsingBelowTreeNode(SelectedNavNode))
        {
            _ = NavigateToDeviceTreeNodeAsync(root);
        }
    }

    private void NavigateDeviceBack()
    {
        if (_navigationStack.Count == 0)
        {
            return;
        }

        // Mirrors NavigateForward. The load is cancelled and IsLoading cleared, then the current
        // view goes onto the forward stack before the back entry is restored.
        _browseCts?.Cancel();
        IsLoading = false;
        _navigationForwardStack.Push(CaptureBrowseNavigationState());
        RestoreBrowseNavigationState(_navigationStack.Pop());
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// BrowseResults is copied into a new list that shares the item objects. Breadcrumbs are
    /// cloned, because BrowseIntoContainerAsync later changes IsLast on the live ones.
    /// </summary>
    private BrowseNavigationState CaptureBrowseNavigationState(MediaBrowserNavNodeViewModel? selectedNavNode = null) => new()
    {
        Items = [.. BrowseResults],
        Breadcrumbs = BreadcrumbItems
            .Select(CloneBreadcrumb)
            .ToList(),
        SelectedNavNode = selectedNavNode ?? SelectedNavNode
    };

    private static BreadcrumbItemViewModel CloneBreadcrumb(BreadcrumbItemViewModel breadcrumb) => new()
    {
        Id = breadcrumb.Id,
        Name = breadcrumb.Name,
        IsFileBrowserLocation = breadcrumb.IsFileBrowserLocation,
        FileBrowserPath = breadcrumb.FileBrowserPath,
        NavNode = breadcrumb.NavNode,
        IsLast = breadcrumb.IsLast
    };

    /// <summary>
    /// The saved node is reselected and the saved results and breadcrumbs are restored without
    /// fetching. An empty snapshot shows a blank status rather than "No items found".
    /// </summary>
    private void RestoreBrowseNavigationState(BrowseNavigationState state)
    {
        if (state.SelectedNavNode is not null)
        {
            SelectDeviceTreeNode(state.SelectedNavNode);
        }

        BrowseResults.Clear();
        foreach (var item in state.Items)
        {
            BrowseResults.Add(item);
        }

        BreadcrumbItems.Clear();
        foreach (var breadcrumb in state.Breadcrumbs)
        {
            BreadcrumbItems.Add(breadcrumb);
        }

        HasBrowseResults = BrowseResults.Count > 0;
        IsBrowseEmpty = BrowseResults.Count == 0;
        BrowseStatusText = BrowseResults.Count > 0 ? $"{BrowseResults.Count} items" : string.Empty;
    }

    private bool CanNavigateBack()
    {
        if (IsFileBrowserVisible)
        {
            return _fileBrowserBackStack.Count > 0;
        }

        // On the device side, back, forward, up and home all also require the device browse view
        // to be visible.
        return IsDeviceBrowseVisible && _navigationStack.Count > 0;
    }

    private bool CanNavigateForward()
    {
        if (IsFileBrowserVisible)
        {
            return _fileBrowserForwardStack.Count > 0;
        }

        return IsDeviceBrowseVisible && _navigationForwardStack.Count > 0;
    }

    private bool CanNavigateUp()
    {
        if (IsFileBrowserVisible)
        {
            return CanNavigateFileBrowserUp;
        }

        // Up is available from a child tree node or from a container opened below the selected
        // node.
        return IsDeviceBrowseVisible &&
               SelectedNavNode is not null &&
               (SelectedNavNode.Parent is not null || IsBrowsingBelowTreeNode(SelectedNavNode));
    }

    private bool CanNavigateHome()
    {
        if (IsFileBrowserVisible)
        {
            // Home is enabled only after a file browser location has loaded and while that
            // location is not Home.
            return _hasLoadedFileBrowserLocation && _fileBrowserLocation != FileBrowserLocation.Home;
        }

        return IsDeviceBrowseVisible && SelectedNavNode is not null &&
               (GetTreeRoot(SelectedNavNode) != SelectedNavNode || IsBrowsingBelowTreeNode(SelectedNavNode));
    }

    /// <summary>
    /// File entries and browse items go to their own handlers. Any other target is ignored.
    /// </summary>
    private void ActivateContentItem(object? target)
    {
        if (target is FileBrowserEntryViewModel entry)
        {
            ActivateFileBrowserEntryAsync(entry);
        }
        else if (target is BrowseItemViewModel item)
        {
            OnBrowseItemClicked(item);
        }
    }

    private static void OpenInExplorer(object? target)
    {
        string? path;
        bool selectInExplorer = false;

        // Files are passed with "/select," so Explorer opens the containing folder with the file
        // highlighted. Directories and tree nodes are opened directly, and a tree node uses its
        // ContainerId as the path.
        if (target is FileBrowserEntryViewModel entry)
        {
            if (!entry.CanOpenInExplorer)
            {
                return;
            }

            path = entry.FullPath;
            selectInExplorer = !entry.IsDirectory;
        }
        else if (target is MediaBrowserNavNodeViewModel node && node.CanOpenInExplorer && node.ContainerId is not null)
        {
            path = node.ContainerId;
        }
        else
        {
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = true
        };
        if (selectInExplorer)
        {
            psi.ArgumentList.Add("/select,");
        }
        // ArgumentList passes the path as its own argument after the optional "/select," switch.
        psi.ArgumentList.Add(path!);
        System.Diagnostics.Process.Start(psi);
    }

    /// <summary>
    /// File entries are playable only while local playback devices exist. Browse items depend only
    /// on their IsPlayable flag.
    /// </summary>
    private bool CanPlayContentItem(object? target) => target switch
    {
        FileBrowserEntryViewModel { CanPlay: true } => HasLocalPlaybackDevices,
        BrowseItemViewModel { IsPlayable: true } => true,
        _ => false
    };

    private void PlayContentItem(object? target, PlaybackAction action)
    {
        if (target is FileBrowserEntryViewModel entry)
        {
            // File entries support only the None action, and other actions are ignored. The entry
            // is selected first because playback reads the current selection.
            if (action != PlaybackAction.None)
            {
                return;
            }

            SelectedFileBrowserEntry = entry;
            PlayFileBrowserSelectionAsync(null);
        }
        else if (target is BrowseItemViewModel item)
        {
            OnBrowsePlayAction(item, action);
        }
    }
}
