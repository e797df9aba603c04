/*
 * Drives the media browser window's view model, which joins the local file browser with browsing
 * on audio devices. The constructor resolves its services from the container and registers the
 * instance for component and favorite notifications. It then wires collection handlers, creates
 * the commands and the search debounce timer, builds the navigation tree and starts the browsing
 * session without awaiting it. Tree nodes load lazily: each expandable node starts with a
 * placeholder child, and ExpandNavNodeAsync replaces it with real children on first expansion.
 * Selecting a node sends the window either to the file browser or to the device tree, and the
 * device tree keeps its own back and forward stacks.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.MediaBrowser.Services;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls;
using System.Windows;
using ValsaNia.Controls.Commands;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel : BaseViewModel, IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
{
    private readonly List<string> _acquiredComponentIds = [];
    public ObservableCollection<BrowsingSessionDeviceViewModel> SessionDevices { get; } = [];
    public ObservableCollection<MediaBrowserNavNodeViewModel> NavTreeNodes { get; } = [];
    public ObservableCollection<BrowsingSessionDeviceViewModel> LocalPlaybackDevices { get; } = [];

    private string _localPlaybackStatusText = string.Empty;
    public ObservableCollection<FileBrowserEntryViewModel> FileBrowserEntries { get; } = [];
    public ObservableCollection<MediaBrowserFavoriteViewModel> FavoriteEntries { get; } = [];
    private string _currentFileBrowserPath = string.Empty;
    private string _fileBrowserLocationName = "Home";
    /// <summary>
    /// Back and forward history for the file browser, kept apart from the device-tree history in
    /// _navigationStack and _navigationForwardStack.
    /// </summary>
    private readonly Stack<FileBrowserLocation> _fileBrowserBackStack = new();
    private readonly Stack<FileBrowserLocation> _fileBrowserForwardStack = new();
    private FileBrowserLocation _fileBrowserLocation = FileBrowserLocation.Home;
    public ObservableCollection<BreadcrumbItemViewModel> BreadcrumbItems { get; } = [];
    private string _contentTitle = "Welcome";
    public ObservableCollection<BrowseItemViewModel> BrowseResults { get; } = [];
    private bool _isBrowsePanelVisible = true;
    private string _browseStatusText = string.Empty;
    private string _searchText = string.Empty;
    private string _deviceTreeStatusMessage = string.Empty;
    public ObservableCollection<SearchResultGroupViewModel> SearchResultGroups { get; } = [];
    /// <summary>
    /// The search filter flags start enabled, and the constructor calls LoadSearchFilterSettings
    /// after these initializers run, so stored settings can replace these defaults.
    /// </summary>
    private bool _includeTracks = true;
    private bool _includeAlbums = true;
    private bool _includeArtists = true;
    private bool _includePlaylists = true;
    /// <summary>
    /// Device-tree history: TrackDeviceTreeNavigation pushes captured states here, and
    /// ShowSearchPanel empties both stacks.
    /// </summary>
    private readonly Stack<BrowseNavigationState> _navigationStack = new();
    private readonly Stack<BrowseNavigationState> _navigationForwardStack = new();

    public MediaBrowserWindowViewModel(IServiceProvider serviceProvider)
    {
        // GetRequiredService throws when a service is not registered, so the view model cannot be
        // built unless every one of these services resolves.
        _searchAggregator = serviceProvider.GetRequiredService<CrossDeviceSearchAggregator>();
        _browseAggregator = serviceProvider.GetRequiredService<CrossDeviceBrowseAggregator>();
        _fileBrowserService = serviceProvider.GetRequiredService<FileBrowserService>();
        _browseSourceFavoritesService = serviceProvider.GetRequiredService<BrowseSourceFavoritesService>();
        _windowsShellIconService = serviceProvider.GetRequiredService<WindowsShellIconService>();
        _localFilePlaybackService = serviceProvider.GetRequiredService<LocalFilePlaybackService>();
        _dispatcherService = serviceProvider.GetRequiredService<IDispatcherService>();
        _notificationService = serviceProvider.GetRequiredService<INotificationService>();
        _audioComponentManager = serviceProvider.GetRequiredService<IAudioComponentManager>();
        _audioComponentRegistry = serviceProvider.GetRequiredService<IAudioComponentRegistry>();
        _capabilitiesProvider = serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
        _utilitiesResolver = serviceProvider.GetRequiredService<IAudioComponentUtilitiesResolver>();
        _favoriteDevicesService = serviceProvider.GetRequiredService<IFavoriteDevicesService>();
        _deviceControlEntitlementService = serviceProvider.GetRequiredService<IDeviceControlEntitlementService>();
        _themeService = serviceProvider.GetRequiredService<IThemeService>();
        _userSettings = serviceProvider.GetRequiredService<IUserSettings>();
        _usageTelemetry = serviceProvider.GetRequiredService<IUsageTelemetry>();
        // The class implements five generic listener interfaces, so the cast to the non-generic
        // INotificationListner picks which overload of RegisterListener is called.
        _notificationService.RegisterListener((INotificationListner)this, true);
        // Keeps the breadcrumb flag and the title in step with the trail. For example, ["Home"]
        // gives HasBreadcrumbs false and title "Home", and ["Device", "Albums"] gives true and
        // "Albums". Clearing the trail sets the title to empty, so code that clears it sets
        // ContentTitle afterwards.
        BreadcrumbItems.CollectionChanged += (_, _) =>
        {
            HasBreadcrumbs = BreadcrumbItems.Count > 1;
            ContentTitle = BreadcrumbItems.Count > 0
                ? BreadcrumbItems[^1].Name
                : string.Empty;
        };
        // Clearing or replacing the results can remove the selected item. The backing field is
        // reset directly, so both change notifications are raised here by hand.
        BrowseResults.CollectionChanged += (_, _) =>
        {
            if (_selectedBrowseContentItem is not null && !BrowseResults.Contains(_selectedBrowseContentItem))
            {
                _selectedBrowseContentItem = null;
                OnPropertyChanged(nameof(SelectedContentItem));
                NotifySelectedContentItemChanged();
            }
        };
        // CanExecute predicates are re-evaluated when CommandManager.InvalidateRequerySuggested
        // runs, and the navigation methods below call it after history or selection changes.
        ToggleViewCommand = new RelayCommand(_ => ToggleView());
        GoBackCommand = new RelayCommand(_ => NavigateBack(), _ => CanNavigateBack());
        GoForwardCommand = new RelayCommand(_ => NavigateForward(), _ => CanNavigateForward());
        NavigateUpCommand = new RelayCommand(_ => NavigateUp(), _ => CanNavigateUp());
        NavigateHomeCommand = new RelayCommand(_ => NavigateHome(), _ => CanNavigateHome());
        NavigateBreadcrumbCommand = new RelayCommand(param => OnBreadcrumbClicked(param as BreadcrumbItemViewModel));
        // Activation is enabled only for content items that can open content or for playable
        // browse items, so folders and other entries without these flags stay disabled.
        ActivateContentItemCommand = new RelayCommand(ActivateContentItem, param => param is MediaBrowserContentItemViewModel { CanOpenContent: true } or BrowseItemViewModel { IsPlayable: true });
        OpenInExplorerCommand = new RelayCommand(OpenInExplorer,
            param => param is FileBrowserEntryViewModel { CanOpenInExplorer: true } or MediaBrowserNavNodeViewModel { CanOpenInExplorer: true });
        PlayContentItemCommand = new RelayCommand(
            param => PlayContentItem(param, PlaybackAction.PlayNow), CanPlayContentItem);
        // Play next and add to queue also require SupportsQueueActions, while play now uses the
        // separate CanPlayContentItem predicate.
        PlayNextContentItemCommand = new RelayCommand(
            param => PlayContentItem(param, PlaybackAction.PlayNext),
            param => param is BrowseItemViewModel { IsPlayable: true, SupportsQueueActions: true });
        AddContentItemToQueueCommand = new RelayCommand(
            param => PlayContentItem(param, PlaybackAction.AddToQueue),
            param => param is BrowseItemViewModel { IsPlayable: true, SupportsQueueActions: true });
        RefreshContentCommand = new RelayCommand(_ => RefreshCurrentContent(), _ => IsFileBrowserVisible || SelectedNavNode is not null);
        ClearSearchCommand = new RelayCommand(_ => OnClearSearch());
        ShowSearchCommand = new RelayCommand(_ => ShowSearchPanel());
        ShowBrowseModeCommand = new RelayCommand(_ => ShowBrowseMode());
        // The returned task is not awaited by the command.
        NavigateToPathCommand = new RelayCommand(_ => NavigateToEnteredPathAsync());
        // Refresh is offered only for real expandable nodes, never for the placeholder or error
        // children that stand in while loading or after a failure.
        RefreshNavigationNodeCommand = new RelayCommand(
            param => _ = RefreshNavigationNodeAsync(param as MediaBrowserNavNodeViewModel),
            param => param is MediaBrowserNavNodeViewModel { IsExpandable: true, Kind: not (MediaBrowserNavNodeKind.Placeholder or MediaBrowserNavNodeKind.Error) });
        ToggleFavoriteCommand = new RelayCommand(ToggleFavorite, CanToggleFavorite);
        SearchPlayNowCommand = new RelayCommand(param =>
            OnSearchPlayAction(param as SearchResultItemViewModel, PlaybackAction.PlayNow));
        SearchPlayNextCommand = new RelayCommand(param =>
            OnSearchPlayAction(param as SearchResultItemViewModel, PlaybackAction.PlayNext));
        SearchAddToQueueCommand = new RelayCommand(param =>
            OnSearchPlayAction(param as SearchResultItemViewModel, PlaybackAction.AddToQueue));

        // Search waits until input has been quiet for 300 ms before it runs.
        _debounceTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        // The tick stops the timer before the search starts, so one quiet period triggers one
        // search and not a new one every 300 ms.
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            _ = ExecuteSearchAsync();
        };

        // The tree and favorites are built before the browsing session starts. The session task is
        // discarded, so the constructor returns before it finishes.
        BuildNavigationItems();
        LoadSearchFilterSettings();
        _ = InitializeBrowsingSessionAsync();

        _usageTelemetry.Track("media-browser", "opened");
    }

    private void BuildNavigationItems()
    {
        // The file browser root is the first node added to NavTreeNodes. ShowBrowseMode then runs
        // with no selected node and shows the "Welcome" state.
        AddFileBrowserTreeNode();

        RefreshFavoriteEntries();
        ShowBrowseMode();
    }

    /// <summary>
    /// The root starts collapsed with a single placeholder child, which lets the tree draw an
    /// expander. ExpandNavNodeAsync fills in the real entries later through
    /// PopulateFileBrowserRootNodes.
    /// </summary>
    private MediaBrowserNavNodeViewModel AddFileBrowserTreeNode()
    {
        var fileRoot = new MediaBrowserNavNodeViewModel
        {
            DisplayName = "File browser",
            SubTitle = "Local and network files",
            IconGlyph = "\uF12B",
            ShellIcon = _windowsShellIconService.GetIcon("folder", true, false, false),
            Kind = MediaBrowserNavNodeKind.FileBrowserRoot,
            IsExpandable = true,
            IsExpanded = false
        };
        fileRoot.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(fileRoot));
        NavTreeNodes.Add(fileRoot);
        return fileRoot;
    }

    /// <summary>
    /// Rebuilds the favorites list from scratch, with folder favorites first and device-source
    /// favorites after them. Each command's lambda captures the current loop variable, so every
    /// entry navigates to and removes its own item.
    /// </summary>
    private void RefreshFavoriteEntries()
    {
        FavoriteEntries.Clear();
        foreach (var entry in _fileBrowserService.GetFavoriteEntries())
        {
            FavoriteEntries.Add(new MediaBrowserFavoriteViewModel
            {
                Name = entry.Name,
                Detail = entry.FullPath,
                ShellIcon = _windowsShellIconService.GetIcon(entry.FullPath, true, false, false),
                IconGlyph = "\uF12B",
                NavigateCommand = new RelayCommand(_ => NavigateToFileFavoriteAsync(entry.FullPath)),
                RemoveCommand = new RelayCommand(_ => RemoveFileFavorite(entry.FullPath))
            });
        }

        foreach (var favorite in _browseSourceFavoritesService.GetFavorites())
        {
            FavoriteEntries.Add(new MediaBrowserFavoriteViewModel
            {
                Name = favorite.Name,
                Detail = GetSourceFavoriteDetail(favorite),
                ImageUrl = favorite.ImageUrl,
                IconGlyph = GetIconGlyphForType(favorite.ItemType),
                NavigateCommand = new RelayCommand(_ => NavigateToSourceFavoriteAsync(favorite)),
                RemoveCommand = new RelayCommand(_ => RemoveSourceFavorite(favorite))
            });
        }

        // HasFavorites is not set anywhere in this method, so its change is raised explicitly
        // after the rebuild.
        OnPropertyChanged(nameof(HasFavorites));
    }

    /// <summary>
    /// Navigates the file browser to the favorite folder and records history. The tree node is
    /// scrolled into view only when the resulting selection is a file-browser folder whose
    /// ContainerId matches the path according to PathsEqual.
    /// </summary>
    private async Task NavigateToFileFavoriteAsync(string path)
    {
        await NavigateFileBrowserAsync(new FileBrowserLocation(path), true).ConfigureAwait(true);
        if (SelectedNavNode is { Kind: MediaBrowserNavNodeKind.FileBrowserFolder } selectedNode
            && PathsEqual(selectedNode.ContainerId, path))
        {
            NavNodeBringIntoViewRequested?.Invoke(selectedNode);
        }
    }

    private void RemoveFileFavorite(string path)
    {
        _fileBrowserService.RemoveFavoriteFolder(path);
        RefreshFavoritesAfterChange();
    }

    private void RemoveSourceFavorite(BrowseSourceFavorite favorite)
    {
        _browseSourceFavoritesService.RemoveFavorite(favorite.AudioComponentId, favorite.ContainerId);
        RefreshFavoritesAfterChange();
    }

    /// <summary>
    /// Shared by both remove commands. It rebuilds the list, refreshes favorite state and requeries
    /// commands so that favorite toggles show the removal.
    /// </summary>
    private void RefreshFavoritesAfterChange()
    {
        RefreshFavoriteEntries();
        RefreshFavoriteState();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Joins the ecosystem and the source device name with " • ". Blank values are dropped and
    /// case-insensitive duplicates collapse. For example, ("Cloud", "Kitchen") gives "Cloud •
    /// Kitchen", ("Kitchen", "kitchen") gives "Kitchen", and two blanks give an empty string.
    /// </summary>
    private static string GetSourceFavoriteDetail(BrowseSourceFavorite favorite)
    {
        var fragments = new[] { favorite.Ecosystem, favorite.SourceDeviceName }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);
        return string.Join(" • ", fragments);
    }

    /// <summary>
    /// Entering search throws away all device-tree browsing state: history, results, breadcrumbs
    /// and the selection.
    /// </summary>
    private void ShowSearchPanel()
    {
        _navigationStack.Clear();
        _navigationForwardStack.Clear();
        BrowseResults.Clear();
        BreadcrumbItems.Clear();
        HasBrowseResults = false;
        IsBrowseEmpty = false;
        BrowseStatusText = string.Empty;
        SelectedNavNode = null;
        IsFileBrowserVisible = false;
        foreach (var node in NavTreeNodes)
        {
            // Collapses every top-level node except the file browser root, which is left expanded.
            node.IsExpanded = node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot;
        }
        IsSearchPanelVisible = true;
        IsBrowsePanelVisible = false;
        // Set last because clearing BreadcrumbItems above resets ContentTitle to empty through the
        // collection handler.
        ContentTitle = "Search";
    }

    /// <summary>
    /// Leaves search and restores content for the current selection. File-browser nodes navigate
    /// again, while device-tree nodes only rebuild their breadcrumbs. With no selection it shows
    /// the welcome title.
    /// </summary>
    private void ShowBrowseMode()
    {
        IsSearchPanelVisible = false;
        IsBrowsePanelVisible = true;
        if (SelectedNavNode is not null)
        {
            if (IsFileBrowserNode(SelectedNavNode))
            {
                IsFileBrowserVisible = true;
                // The navigation task is not awaited, so this method returns before the file
                // listing is loaded.
                _ = NavigateFileBrowserForNodeAsync(SelectedNavNode);
            }
            else
            {
                IsFileBrowserVisible = false;
                UpdateBreadcrumbsFromNode(SelectedNavNode);
            }
        }
        else
        {
            IsFileBrowserVisible = false;
            BreadcrumbItems.Clear();
            ContentTitle = "Welcome";
        }
    }

    /// <summary>
    /// Loads a node's children on first expansion. The IsLoading and IsLoaded guard stops repeated
    /// or overlapping expansions from loading twice. The finally block resets IsLoading even when
    /// an exception escapes, so the node can be tried again later.
    /// </summary>
    public async Task ExpandNavNodeAsync(MediaBrowserNavNodeViewModel node)
    {
        if (node.IsLoading || node.IsLoaded)
        {
            return;
        }

        bool isExpandable = node.IsExpandable
            && node.Kind is not (MediaBrowserNavNodeKind.Placeholder or MediaBrowserNavNodeKind.Error);
        if (!isExpandable)
        {
            return;
        }

        node.IsLoading = true;
        try
        {
            if (node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot)
            {
                // Home entries are enumerated on a worker thread. ConfigureAwait(true) resumes on
                // the captured context, so the tree collections are updated on the UI thread.
                var entries = await Task.Run(() => _fileBrowserService.GetHomeEntries()).ConfigureAwait(true);
                PopulateFileBrowserRootNodes(entries);
            }
            else if (node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder)
            {
                await PopulateFileBrowserTreeChildrenAsync(node, CancellationToken.None).ConfigureAwait(true);
            }
            else if (node.Kind == MediaBrowserNavNodeKind.Device)
            {
                // When the device has no browse capability after the connection attempt, the node
                // gets a single error child in place of categories.
                await EnsureDeviceConnectedAsync(node.AudioComponentId, CancellationToken.None).ConfigureAwait(true);
                var browse = _browseAggregator.GetBrowseCapabilityFor(node.AudioComponentId);
                if (browse is null)
                {
                    ReplaceWithError(node, "Device is not connected");
                    return;
                }

                IReadOnlyList<BrowseCategory> categories;
                try
                {
                    // A failure to fetch categories becomes an error child under the node and is
                    // not rethrown to the tree.
                    categories = await browse.GetRootCategoriesAsync(CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ReplaceWithError(node, "Failed to load: " + ex.Message);
                    return;
                }

                // Removes the placeholder. Each category then gets its own placeholder, so it
                // loads lazily when it is expanded in turn.
                node.Children.Clear();
                foreach (var category in categories)
                {
                    var childNode = new MediaBrowserNavNodeViewModel
                    {
                        DisplayName = category.Name,
                        IconGlyph = string.IsNullOrEmpty(category.Icon) ? "\uF12B" : category.Icon,
                        Kind = MediaBrowserNavNodeKind.Category,
                        IsExpandable = true,
                        AudioComponentId = node.AudioComponentId,
                        ContainerId = category.Id,
                        Category = category,
                        Parent = node
                    };
                    childNode.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(childNode));
                    node.Children.Add(childNode);
                }
            }
            else if (node.Kind is MediaBrowserNavNodeKind.Category or MediaBrowserNavNodeKind.Container)
            {
                // Without a container id the method returns early and IsLoaded stays false, so a
                // later expansion tries again.
                if (string.IsNullOrEmpty(node.ContainerId))
                {
                    return;
                }

                await EnsureDeviceConnectedAsync(node.AudioComponentId, CancellationToken.None).ConfigureAwait(true);
                BrowseResult result;
                try
                {
                    // Only this one call, with the arguments 0 and 200, is made; no further items
                    // are requested for the node.
                    result = await _browseAggregator.BrowseAsync(
                        node.AudioComponentId, node.ContainerId, 0, 200, CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ReplaceWithError(node, "Failed to load: " + ex.Message);
                    return;
                }

                node.Children.Clear();
                // The tree keeps only container items as child nodes, while AllBrowseItems holds
                // every item returned, leaf items included.
                node.AllBrowseItems.Clear();
                node.BrowseStatusMessage = result.StatusMessage ?? string.Empty;
                foreach (var item in result.Items)
                {
                    node.AllBrowseItems.Add(item);

                    if (item.IsContainer)
                    {
                        var childNode = new MediaBrowserNavNodeViewModel
                        {
                            DisplayName = item.Name,
                            IconGlyph = GetIconGlyphForType(item.Type),
                            ImageUrl = item.ImageUrl,
                            Kind = item.IsContainer ? MediaBrowserNavNodeKind.Container : MediaBrowserNavNodeKind.Placeholder,
                            IsExpandable = item.IsContainer,
                            CanFavorite = item.IsContainer,
                            IsFavorite = item.IsContainer && _browseSourceFavoritesService.IsFavorite(node.AudioComponentId, item.Id),
                            AudioComponentId = node.AudioComponentId,
                            ContainerId = item.IsContainer ? item.Id : null,
                            BrowseItem = item,
                            Parent = node
                        };
                        if (item.IsContainer)
                        {
                            childNode.Children.Add(MediaBrowserNavNodeViewModel.CreatePlaceholder(childNode));
                        }
                        node.Children.Add(childNode);
                    }
                }
            }

            // Error paths return before this line, but ReplaceWithError sets IsLoaded itself, so a
            // failed node is not reloaded on the next expansion.
            node.IsLoaded = true;

            // Expansion can happen from the tree without selecting the node, so the content pane
            // is refreshed only when this node is the current device-tree selection.
            if (SelectedNavNode == node && !IsFileBrowserNode(node))
            {
                PopulateBrowseResultsFromNode(node);
            }
        }
        finally
        {
            node.IsLoading = false;
        }
    }

    /// <summary>
    /// Replaces every child with one error node. Error nodes are excluded from expansion and from
    /// the refresh command, so the message stays until the node is reloaded some other way.
    /// </summary>
    private static void ReplaceWithError(MediaBrowserNavNodeViewModel node, string message)
    {
        node.Children.Clear();
        node.Children.Add(new MediaBrowserNavNodeViewModel
        {
            DisplayName = message,
            Kind = MediaBrowserNavNodeKind.Error,
            IconGlyph = "\uE783",
            Parent = node
        });
        node.IsLoaded = true;
    }

    public async Task OnNavNodeSelectedAsync(MediaBrowserNavNodeViewModel? node)
    {
        // Programmatic tree synchronization changes the selection, and those changes must not
        // start another navigation.
        if (_isSynchronizingFileBrowserTree || _isSynchronizingDeviceTree)
        {
            return;
        }

        var previousNode = SelectedNavNode;
        // The selection is stored before the placeholder and error checks, so clicking one of
        // those still changes SelectedNavNode but loads nothing.
        SelectedNavNode = node;

        if (node is null)
            return;

        if (node.Kind is MediaBrowserNavNodeKind.Placeholder or MediaBrowserNavNodeKind.Error)
        {
            return;
        }

        IsSearchPanelVisible = false;
        IsBrowsePanelVisible = true;

        if (IsFileBrowserNode(node))
        {
            _usageTelemetry.Track(
                "media-browser", "browse-location-opened", "file-browser");
            IsFileBrowserVisible = true;
            await NavigateFileBrowserForNodeAsync(node).ConfigureAwait(true);
        }
        else
        {
            // The telemetry label is the lower-cased kind name, for example Category gives
            // "category".
            _usageTelemetry.Track(
                "media-browser", "browse-location-opened", node.Kind.ToString().ToLowerInvariant());
            TrackDeviceTreeNavigation(previousNode, node);
            await ShowDeviceTreeNodeAsync(node).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Records device-tree history when the selection moves to another node, or when the same node
    /// is reselected while browsing below it. A previous node that is null or in the file browser
    /// clears the back stack, so device-tree history never leads back into the file browser. Any
    /// new navigation clears the forward stack.
    /// </summary>
    private void TrackDeviceTreeNavigation(MediaBrowserNavNodeViewModel? previousNode, MediaBrowserNavNodeViewModel newNode)
    {
        bool treeOrDepthChanged = !ReferenceEquals(previousNode, newNode)
            || (previousNode is not null && IsBrowsingBelowTreeNode(previousNode));
        if (!treeOrDepthChanged)
        {
            return;
        }

        if (previousNode is not null && !IsFileBrowserNode(previousNode))
        {
            _navigationStack.Push(CaptureBrowseNavigationState(previousNode));
        }
        else
        {
            _navigationStack.Clear();
        }
        _navigationForwardStack.Clear();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Breadcrumbs are set before loading, so the title updates right away. An unloaded node is
    /// expanded first, and then the results pane is filled from the node's loaded data.
    /// </summary>
    private async Task ShowDeviceTreeNodeAsync(MediaBrowserNavNodeViewModel node)
    {
        IsSearchPanelVisible = false;
        IsBrowsePanelVisible = true;
        IsFileBrowserVisible = false;
        LocalPlaybackStatusText = string.Empty;
        UpdateBreadcrumbsFromNode(node);

        if (node.IsExpandable && !node.IsLoaded)
        {
            await ExpandNavNodeAsync(node).ConfigureAwait(true);
        }

        // For nodes that are already loaded no expansion runs, so this call is what fills the
        // results pane for them.
        PopulateBrowseResultsFromNode(node);
        CommandManager.InvalidateRequerySuggested();
    }
}
