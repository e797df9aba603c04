/*
 * Drives the media browser window: the constructor resolves its services, registers for
 * audio-component and favorite-device notifications, creates its commands and a 300 ms search
 * debounce timer, then builds the left navigation pane and starts device-session setup without
 * waiting for it. The navigation tree is loaded lazily. Each expandable node starts with one
 * placeholder child, and ExpandNavNodeAsync replaces it with real children according to the node's
 * kind, or with a single error child if loading fails. The favorites list is rebuilt in full from
 * the file-folder and browse-source favorite services whenever one is removed. Breadcrumbs, browse
 * results, selection and navigation history are shared state that ShowSearchPanel and
 * ShowBrowseMode switch between.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;
using ValsaNia.Contracts.Infrastructure;

#pragma warning disable CA1031 // Do not catch general exception types

namespace ValsaNia.Features.MediaBrowser.UI;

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
    // --------------------------------------------------------------------- Navigation tree (left pane)
    public ObservableCollection<BrowsingSessionDeviceViewModel<TImage, TBrush>> SessionDevices { get; } = new();
    /// <summary>
    /// Root nodes of the left-pane tree. The file browser root is added during construction, and
    /// deeper levels are filled in only when a node is expanded.
    /// </summary>
    public ObservableCollection<MediaBrowserNavNodeViewModel<TImage, TBrush>> NavTreeNodes { get; } = new();
    public ObservableCollection<BrowsingSessionDeviceViewModel<TImage, TBrush>> LocalPlaybackDevices { get; } = new();

    // File-browser address bar state.
    private string _enteredPath = string.Empty;

    // --------------------------------------------------------------------- File browser state
    public ObservableCollection<FileBrowserEntryViewModel<TImage, TBrush>> FileBrowserEntries { get; } = new();

    public ObservableCollection<MediaBrowserFavoriteViewModel<TImage, TBrush>> FavoriteEntries { get; } = new();

    // --------------------------------------------------------------------- Content panel
    private string _fileBrowserHeader = string.Empty;
    private string _originalHeader = "Home";

    /// <summary>
    /// Backing state for the file browser's Back / Forward / Up / Home buttons.
    /// </summary>
    private readonly Stack<FileBrowserLocation> _fileBrowserBackStack = new();
    private readonly Stack<FileBrowserLocation> _fileBrowserForwardStack = new();
    private FileBrowserLocation _fileBrowserLocation = FileBrowserLocation.Home;

    /// <summary>
    /// Changes to this collection drive HasBreadcrumbs and ContentTitle through the handler
    /// attached in the constructor.
    /// </summary>
    public ObservableCollection<BreadcrumbItemViewModel<TImage, TBrush>> BreadcrumbItems { get; } = new();

    private string _welcomeContentTitle = "Welcome";

    /// <summary>
    /// When an item leaves this collection while it is the selected content item, the constructor's
    /// handler clears the selection.
    /// </summary>
    public ObservableCollection<BrowseItemViewModel<TImage, TBrush>> BrowseResults { get; } = new();

    /// <summary>
    /// Starts true, but construction ends in ShowBrowseMode, which sets it to false, so the window
    /// opens in browse mode.
    /// </summary>
    private bool _isSearchPanelVisible = true;
    private string _searchStatusText = string.Empty;
    private string _searchText = string.Empty;
    private string _browseStatusText = string.Empty;

    // --------------------------------------------------------------------- Search result groups
    public ObservableCollection<SearchResultGroupViewModel> SearchResultGroups { get; } = new();

    // --------------------------------------------------------------------- Search filters (persisted)
    private bool _includeTracks = true;
    private bool _includeAlbums = true;
    private bool _includeArtists = true;
    private bool _includePlaylists = true;

    /// <summary>
    /// Back and forward history for device browsing, separate from the file-browser stacks above.
    /// ShowSearchPanel empties both.
    /// </summary>
    private readonly Stack<BrowseNavigationState<TImage, TBrush>> _navigationStack = new();
    private readonly Stack<BrowseNavigationState<TImage, TBrush>> _navigationForwardStack = new();

    /// <summary>
    /// The order matters. Services are resolved first because the command and navigation steps
    /// below use them. The collection handlers are attached before BuildNavigationItems first
    /// touches those collections. Session initialization starts last, once the tree root and
    /// favorites exist.
    /// </summary>
    public MediaBrowserWindowViewModel(IServiceProvider serviceProvider)
    {
        // GetRequiredService throws when a type is not registered, so a missing required service
        // makes construction fail instead of producing a half-built view model.
        _searchAggregator = serviceProvider.GetRequiredService<CrossDeviceSearchAggregator>();
        _browseAggregator = serviceProvider.GetRequiredService<CrossDeviceBrowseAggregator>();
        _fileBrowserService = serviceProvider.GetRequiredService<FileBrowserService>();
        _browseSourceFavoritesService = serviceProvider.GetRequiredService<BrowseSourceFavoritesService>();
        _ui = serviceProvider.GetRequiredService<MediaBrowserUiServices<TImage, TBrush>>();
        _localFilePlaybackService = serviceProvider.GetRequiredService<LocalFilePlaybackService>();
        _dispatcherService = serviceProvider.GetRequiredService<IDispatcherService>();
        _notificationService = serviceProvider.GetRequiredService<INotificationService>();
        _audioComponentManager = serviceProvider.GetRequiredService<IAudioComponentManager>();
        _audioComponentRegistry = serviceProvider.GetRequiredService<IAudioComponentRegistry>();
        _capabilitiesProvider = serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
        _utilitiesResolver = serviceProvider.GetRequiredService<IAudioComponentUtilitiesResolver<TImage>>();
        _favoriteDevicesService = serviceProvider.GetRequiredService<IFavoriteDevicesService>();
        _deviceControlEntitlementService = serviceProvider.GetRequiredService<IDeviceControlEntitlementService>();
        _themeService = serviceProvider.GetRequiredService<IThemeService>();
        _userSettings = serviceProvider.GetRequiredService<IUserSettings>();
        _usageTelemetry = serviceProvider.GetRequiredService<IUsageTelemetry>();
        _playbackExecutor = serviceProvider.GetRequiredService<IAudioComponentActionExecutor>();
        // Optional services; when absent, the device session works without them.
        _connectionVerifier = serviceProvider.GetService<IAudioComponentConnectionVerifier>();
        _controlGuard = serviceProvider.GetService<IAudioComponentControlGuard>();
        // The session receives the connection verifier even when GetService returned null for it.
        _deviceSession = new MediaBrowserDeviceSession(_audioComponentManager, _connectionVerifier);

        // Subscribes this instance to the four notification types it implements as a listener.
        _notificationService.RegisterListener(this, true);
        BreadcrumbItems.CollectionChanged += (_, _) =>
        {
            // The breadcrumb bar appears only from two items upward: a single root crumb gives
            // false, while a root and one child give true. The title is the last crumb's name, or
            // empty once the collection is cleared.
            HasBreadcrumbs = BreadcrumbItems.Count > 1;
            ContentTitle = BreadcrumbItems.Count > 0 ? BreadcrumbItems[^1].Name : string.Empty;
        };
        BrowseResults.CollectionChanged += (_, _) =>
        {
            // The selected content item may have been removed from the results.
            // Null it out rather than let the bar show stale data.
            if (_selectedBrowseContentItem != null && !BrowseResults.Contains(_selectedBrowseContentItem))
            {
                _selectedBrowseContentItem = null;
                OnPropertyChanged(nameof(SelectedContentItem));
                NotifySelectedContentItemChanged();
            }
        };

        ToggleViewCommand = _ui.CreateCommand(_ => ToggleView());
        GoBackCommand = _ui.CreateCommand(_ => NavigateBack(), _ => CanNavigateBack());
        GoForwardCommand = _ui.CreateCommand(_ => NavigateForward(), _ => CanNavigateForward());
        NavigateUpCommand = _ui.CreateCommand(_ => NavigateUp(), _ => CanNavigateUp());
        NavigateHomeCommand = _ui.CreateCommand(_ => NavigateHome(), _ => CanNavigateHome());
        NavigateBreadcrumbCommand = _ui.CreateCommand(param => OnBreadcrumbClicked(param as BreadcrumbItemViewModel<TImage, TBrush>));
        // Activation is enabled for any content item that can open content, and also for a browse
        // item that cannot open content but is playable.
        ActivateContentItemCommand = _ui.CreateCommand(ActivateContentItem,
            param => param is MediaBrowserContentItemViewModel<TImage, TBrush> activation
                && (activation.CanOpenContent
                    || (param is BrowseItemViewModel<TImage, TBrush> activationBrowseItem && activationBrowseItem.IsPlayable)));
        // Enabled only for file-browser entries or navigation nodes that report CanOpenInExplorer.
        // Any other parameter type disables the command.
        OpenInExplorerCommand = _ui.CreateCommand(
            param => OpenInExplorer(param),
            param => (param is FileBrowserEntryViewModel<TImage, TBrush> entry && entry.CanOpenInExplorer)
                     || (param is MediaBrowserNavNodeViewModel<TImage, TBrush> node && node.CanOpenInExplorer));
        PlayContentItemCommand = _ui.CreateCommand(
            param => PlayContentItem(param, PlaybackAction.PlayNow),
            CanPlayContentItem);
        // Play-next and add-to-queue also require SupportsQueueActions, while play-now is decided
        // by CanPlayContentItem.
        PlayNextContentItemCommand = _ui.CreateCommand(
            param => PlayContentItem(param, PlaybackAction.PlayNext),
            param => param is BrowseItemViewModel<TImage, TBrush> item
                     && item.IsPlayable && item.SupportsQueueActions);
        AddContentItemToQueueCommand = _ui.CreateCommand(
            param => PlayContentItem(param, PlaybackAction.AddToQueue),
            param => param is BrowseItemViewModel<TImage, TBrush> item
                     && item.IsPlayable && item.SupportsQueueActions);
        // Refresh is available while the file browser is shown or whenever a navigation node is
        // selected.
        RefreshContentCommand = _ui.CreateCommand(
            _ => RefreshCurrentContent(),
            _ => IsFileBrowserVisible || SelectedNavNode != null);
        ClearSearchCommand = _ui.CreateCommand(_ => OnClearSearch());
        ShowSearchCommand = _ui.CreateCommand(_ => ShowSearchPanel());
        ShowBrowseModeCommand = _ui.CreateCommand(_ => ShowBrowseMode());
        NavigateToPathCommand = _ui.CreateCommand(_ => NavigateToEnteredPathAsync());
        // Uses the same exclusions as the guards at the top of ExpandNavNodeAsync, so placeholder
        // and error nodes cannot be refreshed.
        RefreshNavigationNodeCommand = _ui.CreateCommand(
            param => RefreshNavigationNodeAsync(param as MediaBrowserNavNodeViewModel<TImage, TBrush>),
            param => param is MediaBrowserNavNodeViewModel<TImage, TBrush> node
                     && node.IsExpandable
                     && node.Kind is not (MediaBrowserNavNodeKind.Placeholder or MediaBrowserNavNodeKind.Error));
        ToggleFavoriteCommand = _ui.CreateCommand(ToggleFavorite, CanToggleFavorite);
        // A parameter that is not a SearchResultItemViewModel reaches OnSearchPlayAction as null.
        SearchPlayNowCommand = _ui.CreateCommand(param => OnSearchPlayAction(param as SearchResultItemViewModel, PlaybackAction.PlayNow));
        SearchPlayNextCommand = _ui.CreateCommand(param => OnSearchPlayAction(param as SearchResultItemViewModel, PlaybackAction.PlayNext));
        SearchAddToQueueCommand = _ui.CreateCommand(param => OnSearchPlayAction(param as SearchResultItemViewModel, PlaybackAction.AddToQueue));

        // Each firing of this 300 ms timer runs OnSearchDebounceElapsed.
        _debounceTimer = _ui.CreateTimer(TimeSpan.FromMilliseconds(300), OnSearchDebounceElapsed);

        BuildNavigationItems();
        LoadSearchFilterSettings();

        // The task is discarded, so the constructor returns before device setup finishes and
        // devices can appear after the window is already shown.
        _ = InitializeBrowsingSessionAsync();
        _usageTelemetry.Track("media-browser", "opened");
    }

    /// <summary>
    /// Adding the file browser root first makes it the first tree entry. With nothing selected yet,
    /// ShowBrowseMode lands on the Welcome state.
    /// </summary>
    private void BuildNavigationItems()
    {
        AddFileBrowserTreeNode();
        RefreshFavoriteEntries();
        ShowBrowseMode();
    }

    /// <summary>
    /// The placeholder child lets the tree show an expander before any folders are read.
    /// ExpandNavNodeAsync for the FileBrowserRoot kind then fills the tree from the home entries.
    /// </summary>
    private MediaBrowserNavNodeViewModel<TImage, TBrush> AddFileBrowserTreeNode()
    {
        var root = new MediaBrowserNavNodeViewModel<TImage, TBrush>
        {
            DisplayName = "File browser",
            SubTitle = "Local and network files",
            IconGlyph = "\uF12B",
            ShellIcon = _ui.GetFileIcon("folder", isDirectory: true, isDrive: false, usePathIcon: false),
            Kind = MediaBrowserNavNodeKind.FileBrowserRoot,
            IsExpandable = true,
            IsExpanded = false
        };
        root.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(root));
        NavTreeNodes.Add(root);
        return root;
    }

    /// <summary>
    /// Clears and rebuilds the whole list: folder favorites first, then browse-source favorites.
    /// Each entry's commands capture that entry's own path or favorite object, so Navigate and
    /// Remove act on that entry even after the list is rebuilt again.
    /// </summary>
    private void RefreshFavoriteEntries()
    {
        FavoriteEntries.Clear();
        foreach (FileBrowserEntry entry in _fileBrowserService.GetFavoriteEntries())
        {
            FavoriteEntries.Add(new MediaBrowserFavoriteViewModel<TImage, TBrush>
            {
                Name = entry.Name,
                Detail = entry.FullPath,
                ShellIcon = _ui.GetFileIcon(entry.FullPath, isDirectory: true, isDrive: false, usePathIcon: false),
                IconGlyph = "\uF12B",
                NavigateCommand = _ui.CreateCommand(_ => NavigateToFileFavoriteAsync(entry.FullPath)),
                RemoveCommand = _ui.CreateCommand(_ => RemoveFileFavorite(entry.FullPath))
            });
        }

        foreach (BrowseSourceFavorite favorite in _browseSourceFavoritesService.GetFavorites())
        {
            FavoriteEntries.Add(new MediaBrowserFavoriteViewModel<TImage, TBrush>
            {
                Name = favorite.Name,
                Detail = GetSourceFavoriteDetail(favorite),
                ImageUrl = favorite.ImageUrl,
                IconGlyph = GetIconGlyphForType(favorite.ItemType),
                NavigateCommand = _ui.CreateCommand(_ => NavigateToSourceFavoriteAsync(favorite)),
                RemoveCommand = _ui.CreateCommand(_ => RemoveSourceFavorite(favorite))
            });
        }

        OnPropertyChanged(nameof(HasFavorites));
    }

    /// <summary>
    /// Navigates with history. If the selection then lands on the matching folder node, PathsEqual
    /// confirms it and the view is asked to scroll that node into view. Nothing is requested when
    /// the selection is some other node.
    /// </summary>
    private async Task NavigateToFileFavoriteAsync(string path)
    {
        await NavigateFileBrowserAsync(new FileBrowserLocation(path), addHistory: true).ConfigureAwait(true);
        MediaBrowserNavNodeViewModel<TImage, TBrush>? node = SelectedNavNode;
        if (node?.Kind == MediaBrowserNavNodeKind.FileBrowserFolder && PathsEqual(node.ContainerId, path))
        {
            NavNodeBringIntoViewRequested?.Invoke(node);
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
    /// Rebuilds the list, then refreshes the favorite flags, then re-queries commands so CanExecute
    /// results such as the toggle-favorite check reflect the removal.
    /// </summary>
    private void RefreshFavoritesAfterChange()
    {
        RefreshFavoriteEntries();
        RefreshFavoriteState();
        _ui.InvalidateCommands();
    }

    /// <summary>
    /// Blank values are dropped and duplicates are collapsed ignoring case. For example, "Alpha"
    /// with "alpha" gives "Alpha", "Alpha" with "Room" gives "Alpha • Room", and two blanks give an
    /// empty string.
    /// </summary>
    private static string GetSourceFavoriteDetail(BrowseSourceFavorite favorite)
    {
        IEnumerable<string> parts = new[] { favorite.Ecosystem, favorite.SourceDeviceName }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Resets all browse state (history, results, breadcrumbs, status and selection) so that a
    /// later return to browse mode starts from the Welcome state.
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
        foreach (MediaBrowserNavNodeViewModel<TImage, TBrush> root in NavTreeNodes)
        {
            // Leaves only the file browser root expanded and collapses every other root, such as
            // device nodes.
            root.IsExpanded = root.Kind == MediaBrowserNavNodeKind.FileBrowserRoot;
        }

        IsSearchPanelVisible = true;
        IsBrowsePanelVisible = false;
        ContentTitle = "Search";
    }

    /// <summary>
    /// Covers three cases: a selected file-browser node reloads the file view, any other selected
    /// node rebuilds its breadcrumbs, and no selection shows Welcome.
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
                // Fire-and-forget, so the panel switch completes before the folder listing
                // arrives.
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
            // This assignment must follow the Clear above, because clearing runs the breadcrumb
            // handler and sets ContentTitle to empty first.
            ContentTitle = "Welcome";
        }
    }

    /// <summary>
    /// Loads a node's children once. It returns at once for nodes that are already loading or
    /// loaded, nodes that are not expandable, and placeholder or error nodes, so repeated expand
    /// events cause no duplicate requests.
    /// </summary>
    public async Task ExpandNavNodeAsync(MediaBrowserNavNodeViewModel<TImage, TBrush> node)
    {
        if (node.IsLoading || node.IsLoaded) return;
        if (!node.IsExpandable) return;
        if (node.Kind is MediaBrowserNavNodeKind.Placeholder or MediaBrowserNavNodeKind.Error) return;

        // Set before the first await and reset in the finally block, so every exit, including the
        // early error returns, clears the loading flag.
        node.IsLoading = true;
        try
        {
            if (node.Kind == MediaBrowserNavNodeKind.FileBrowserRoot)
            {
                // The home entries are read on a thread-pool thread. ConfigureAwait(true) then
                // resumes on the captured context before the tree collections are changed.
                IReadOnlyList<FileBrowserEntry> entries = await Task.Run(_fileBrowserService.GetHomeEntries).ConfigureAwait(true);
                PopulateFileBrowserRootNodes(entries);
            }
            else if (node.Kind == MediaBrowserNavNodeKind.FileBrowserFolder)
            {
                await PopulateFileBrowserTreeChildrenAsync(node, CancellationToken.None).ConfigureAwait(true);
            }
            else if (node.Kind == MediaBrowserNavNodeKind.Device)
            {
                // Makes sure the device is connected before asking for its browse capability. A
                // null capability becomes an error child rather than an empty node.
                await EnsureDeviceConnectedAsync(node.AudioComponentId, CancellationToken.None).ConfigureAwait(true);
                IBrowseCapability? browse = _browseAggregator.GetBrowseCapabilityFor(node.AudioComponentId);
                if (browse is null)
                {
                    ReplaceWithError(node, "Device is not connected");
                    return;
                }

                IReadOnlyList<BrowseCategory> roots;
                // A failure here replaces the placeholder with an error child that shows the
                // exception message, and the node counts as loaded.
                try
                {
                    roots = await browse.GetRootCategoriesAsync(CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception browseExc)
                {
                    ReplaceWithError(node, $"Failed to load: {browseExc.Message}");
                    return;
                }

                // The placeholder is cleared only after the roots arrived, so on the failure paths
                // ReplaceWithError handles the clearing.
                node.Children.Clear();
                foreach (BrowseCategory cat in roots)
                {
                    // Each category becomes an expandable child with its own placeholder, so its
                    // contents are fetched only when it is expanded.
                    MediaBrowserNavNodeViewModel<TImage, TBrush> child = new()
                    {
                        DisplayName = cat.Name,
                        IconGlyph = string.IsNullOrEmpty(cat.Icon) ? "\uF12B" : cat.Icon!,
                        Kind = MediaBrowserNavNodeKind.Category,
                        IsExpandable = true,
                        AudioComponentId = node.AudioComponentId,
                        ContainerId = cat.Id,
                        Category = cat,
                        Parent = node
                    };
                    child.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(child));
                    node.Children.Add(child);
                }
            }
            else if (node.Kind is MediaBrowserNavNodeKind.Category or MediaBrowserNavNodeKind.Container)
            {
                // Without a container id there is nothing to browse. This return comes before
                // IsLoaded is set, so the node stays unloaded and the finally block still clears
                // IsLoading.
                if (string.IsNullOrEmpty(node.ContainerId)) return;

                await EnsureDeviceConnectedAsync(node.AudioComponentId, CancellationToken.None).ConfigureAwait(true);

                BrowseResult result;
                try
                {
                    // Browses this node's container through the aggregator, requesting offset 0
                    // and at most 200 items in one call.
                    result = await _browseAggregator.BrowseAsync(node.AudioComponentId!, node.ContainerId!, 0, 200, CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception browseExc)
                {
                    ReplaceWithError(node, $"Failed to load: {browseExc.Message}");
                    return;
                }

                node.Children.Clear();
                // AllBrowseItems keeps every returned item, but only containers get a tree child;
                // plain items are skipped by the continue below.
                node.AllBrowseItems.Clear();
                // A null status message from the device is stored as an empty string.
                node.BrowseStatusMessage = result.StatusMessage ?? string.Empty;
                foreach (BrowseItem item in result.Items)
                {
                    node.AllBrowseItems.Add(item);
                    if (!item.IsContainer) continue;
                    MediaBrowserNavNodeViewModel<TImage, TBrush> child = new()
                    {
                        DisplayName = item.Name,
                        IconGlyph = GetIconGlyphForType(item.Type),
                        ImageUrl = item.ImageUrl,
                        Kind = item.IsContainer ? MediaBrowserNavNodeKind.Container : MediaBrowserNavNodeKind.Item,
                        IsExpandable = item.IsContainer,
                        CanFavorite = item.IsContainer,
                        IsFavorite = item.IsContainer && _browseSourceFavoritesService.IsFavorite(node.AudioComponentId!, item.Id),
                        AudioComponentId = node.AudioComponentId,
                        ContainerId = item.IsContainer ? item.Id : null,
                        BrowseItem = item,
                        Parent = node
                    };
                    if (item.IsContainer) child.Children.Add(MediaBrowserNavNodeViewModel<TImage, TBrush>.CreatePlaceholder(child));
                    node.Children.Add(child);
                }
            }

            node.IsLoaded = true;
            // The selection may have changed during the awaits, so the results pane is filled only
            // if this node is still selected and is not a file-browser node.
            if (ReferenceEquals(SelectedNavNode, node) && !IsFileBrowserNode(node))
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
    /// Replaces the children with one Error-kind node that shows the message, and marks the parent
    /// as loaded so expanding again does not retry automatically. Error nodes are rejected by both
    /// the expand guards and the refresh command.
    /// </summary>
    private static void ReplaceWithError(MediaBrowserNavNodeViewModel<TImage, TBrush> node, string message)
    {
        node.Children.Clear();
        node.Children.Add(new MediaBrowserNavNodeViewModel<TImage, TBrush>
        {
            DisplayName = message,
            Kind = MediaBrowserNavNodeKind.Error,
            IconGlyph = "\uE783",
            Parent = node
        });
        node.IsLoaded = true;
    }
}
