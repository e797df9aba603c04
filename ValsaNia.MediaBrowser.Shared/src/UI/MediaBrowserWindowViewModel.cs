/*
 * Holds the state behind a media browser window with two content modes: browsing devices and
 * search results, and a local file browser whose audio files can be streamed to a playback device.
 * Each settable property writes its backing field through SetField and, only when that reports a
 * change, raises change notifications for the computed properties that read it, so bindings on
 * those properties refresh too. The content-facing properties switch on IsFileBrowserVisible
 * between file-browser state and device-browse state, letting the view bind to one set of names in
 * both modes. Selection and mode changes also call _ui.InvalidateCommands so command availability
 * is re-evaluated. The class is declared as a listener for audio component status and registry
 * notifications and for favorite device added and removed notifications.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;
using System.Collections;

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
    private readonly CrossDeviceSearchAggregator _searchAggregator;
    private readonly CrossDeviceBrowseAggregator _browseAggregator;
    private readonly FileBrowserService _fileBrowserService;
    private readonly BrowseSourceFavoritesService _browseSourceFavoritesService;
    private readonly MediaBrowserUiServices<TImage, TBrush> _ui;
    private readonly LocalFilePlaybackService _localFilePlaybackService;
    private readonly IDispatcherService _dispatcherService;
    private readonly INotificationService _notificationService;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IAudioComponentUtilitiesResolver<TImage> _utilitiesResolver;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IDeviceControlEntitlementService _deviceControlEntitlementService;
    private readonly IThemeService _themeService;
    private readonly IUserSettings _userSettings;
    private readonly IUsageTelemetry _usageTelemetry;
    private readonly IAudioComponentActionExecutor _playbackExecutor;
    private readonly IAudioComponentConnectionVerifier _connectionVerifier;
    private readonly IAudioComponentControlGuard _controlGuard;
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _browseCts;
    private CancellationTokenSource? _sessionCts;
    private CancellationTokenSource? _fileBrowserCts;
    private readonly IMediaBrowserTimer _debounceTimer;
    private readonly MediaBrowserDeviceSession _deviceSession;
    private bool _disposed;
    private bool _hasSessionDevices;
    private bool _isInitializingSession;
    private BrowsingSessionDeviceViewModel<TImage, TBrush>? _selectedLocalPlaybackDevice;
    private FileBrowserEntryViewModel<TImage, TBrush>? _selectedFileBrowserEntry;
    private bool _isFileBrowserVisible;
    private bool _isFileBrowserLoading;
    private bool _isFileBrowserEmpty;
    private bool _hasFileBrowserError;
    private bool _hasLoadedFileBrowserLocation;
    private bool _isSynchronizingFileBrowserTree;
    private bool _isSynchronizingDeviceTree;
    private MediaBrowserNavNodeViewModel<TImage, TBrush>? _selectedNavNode;
    private bool _hasBreadcrumbs;
    private bool _isLoading;
    private bool _isBrowseEmpty;
    private bool _hasBrowseResults;
    private BrowseItemViewModel<TImage, TBrush>? _selectedBrowseContentItem;
    private bool _isSearching;
    private bool _isSearchEmpty;
    private bool _hasSearchResults;
    private bool _hasSearched;
    /// <summary>
    /// Settings section path in the same "MediaBrowser/..." form as the section
    /// SelectedLocalPlaybackDevice writes its device id to.
    /// </summary>
    private const string SearchFilterSettingsPath = "MediaBrowser/SearchFilter";
    private bool _isBrowsePanelVisible;
    private string _localPlaybackStatusText = string.Empty;
    private string _fileBrowserStatusText = string.Empty;
    private string _navigateToPath = string.Empty;
    private string _contentTitle = string.Empty;
    private bool _isGridView;
    /// <summary>
    /// Another settings section path in the same "MediaBrowser/..." form, kept next to
    /// SearchFilterSettingsPath.
    /// </summary>
    private const string SourceInclusionSettingsPath = "MediaBrowser/SourceInclusion";

    public bool HasSessionDevices
    {
        get => _hasSessionDevices;
        // ShowSourcesList reads this flag, so it is re-raised whenever the flag actually changes.
        set { if (SetField(ref _hasSessionDevices, value)) { OnPropertyChanged(nameof(ShowSourcesList)); } }
    }

    public bool IsInitializingSession
    {
        get => _isInitializingSession;
        set => SetField(ref _isInitializingSession, value);
    }

    public event Action<MediaBrowserNavNodeViewModel<TImage, TBrush>>? NavNodeBringIntoViewRequested;

    /// <summary>
    /// The chosen device for streaming local files; the id of each non-null choice is written to
    /// user settings.
    /// </summary>
    public BrowsingSessionDeviceViewModel<TImage, TBrush>? SelectedLocalPlaybackDevice
    {
        get => _selectedLocalPlaybackDevice;
        set
        {
            if (!SetField(ref _selectedLocalPlaybackDevice, value))
                return;

            // Setting the property to null writes nothing, so the last non-null device id stays
            // stored.
            if (value is not null)
                _userSettings.SetValue("MediaBrowser/FileBrowser", "PlaybackDeviceId", value.Id);

            // Commands are re-evaluated after the device changes, since whether a local file can
            // be streamed may depend on it.
            _ui.InvalidateCommands();
        }
    }

    /// <summary>
    /// Computed from the collection count on each read; nothing in these setters raises a change
    /// for it.
    /// </summary>
    public bool HasLocalPlaybackDevices => LocalPlaybackDevices.Count > 0;

    public string LocalPlaybackStatusText
    {
        get => _localPlaybackStatusText;
        // In file-browser mode SelectedContentStatusText returns this text, so a change here has
        // to reach that binding as well.
        set { if (SetField(ref _localPlaybackStatusText, value)) { OnPropertyChanged(nameof(SelectedContentStatusText)); } }
    }

    public bool HasFavorites => FavoriteEntries.Count > 0;

    public FileBrowserEntryViewModel<TImage, TBrush>? SelectedFileBrowserEntry
    {
        get => _selectedFileBrowserEntry;
        set
        {
            if (!SetField(ref _selectedFileBrowserEntry, value))
                return;

            // SelectedContentItem returns this entry while the file browser is visible, so both it
            // and the properties derived from the selection are re-raised.
            OnPropertyChanged(nameof(SelectedContentItem));
            NotifySelectedContentItemChanged();

            // Arms are tried top to bottom and the first match wins. Any entry whose Kind is not
            // the enum's default value gets no text. A default-Kind file with CanPlay false gets
            // the unsupported-format message. A default-Kind directory with CanPlay false gets no
            // text. A playable entry gets no text when playback devices exist, and otherwise the
            // no-device message.
            LocalPlaybackStatusText = value switch
            {
                null => string.Empty,
                { Kind: not default(FileBrowserEntryKind) } => string.Empty,
                { IsDirectory: false, CanPlay: false } => "This file is not a supported audio format.",
                { CanPlay: false } => string.Empty,
                _ when HasLocalPlaybackDevices => string.Empty,
                _ => "No compatible playback device is available."
            };

            _ui.InvalidateCommands();
        }
    }

    public bool IsFileBrowserVisible
    {
        get => _isFileBrowserVisible;
        set
        {
            // Switching mode changes the result of every property that branches on
            // IsFileBrowserVisible, so all of them are re-raised together and commands are
            // re-evaluated.
            if (!SetField(ref _isFileBrowserVisible, value))
                return;

            OnPropertyChanged(nameof(IsDeviceBrowseVisible));
            OnPropertyChanged(nameof(ShowBrowsePrompt));
            OnPropertyChanged(nameof(ShowBrowseNavigationBar));
            NotifyContentPresentationChanged();
            OnPropertyChanged(nameof(SelectedContentItem));
            NotifySelectedContentItemChanged();
            _ui.InvalidateCommands();
        }
    }

    /// <summary>
    /// Device browsing shows only while the browse panel is open and the file browser is not
    /// covering it.
    /// </summary>
    public bool IsDeviceBrowseVisible => IsBrowsePanelVisible && !IsFileBrowserVisible;

    public bool IsFileBrowserLoading
    {
        get => _isFileBrowserLoading;
        // IsContentLoading returns this flag in file-browser mode, so it is re-raised on change.
        set { if (SetField(ref _isFileBrowserLoading, value)) { OnPropertyChanged(nameof(IsContentLoading)); } }
    }

    public bool IsFileBrowserEmpty
    {
        get => _isFileBrowserEmpty;
        set { if (SetField(ref _isFileBrowserEmpty, value)) { OnPropertyChanged(nameof(IsContentEmpty)); } }
    }

    public string FileBrowserStatusText
    {
        get => _fileBrowserStatusText;
        set
        {
            // ContentStatusText, ContentEmptyDetailText and HasContentEmptyDetailText all read
            // this text in file-browser mode.
            if (SetField(ref _fileBrowserStatusText, value))
            {
                OnPropertyChanged(nameof(ContentStatusText));
                OnPropertyChanged(nameof(ContentEmptyDetailText));
                OnPropertyChanged(nameof(HasContentEmptyDetailText));
            }
        }
    }

    public bool HasFileBrowserError
    {
        get => _hasFileBrowserError;
        set
        {
            // The error flag switches the empty message between the unavailable-folder and
            // empty-folder wording and turns the detail text on or off.
            if (SetField(ref _hasFileBrowserError, value))
            {
                OnPropertyChanged(nameof(ContentEmptyText));
                OnPropertyChanged(nameof(ContentEmptyDetailText));
                OnPropertyChanged(nameof(HasContentEmptyDetailText));
            }
        }
    }

    public string NavigateToPath
    {
        get => _navigateToPath;
        set => SetField(ref _navigateToPath, value);
    }

    /// <summary>
    /// False until a location has been loaded, and false again at Home. For example, at Home after
    /// a load it is false, and in any other loaded location it is true.
    /// </summary>
    public bool CanNavigateFileBrowserUp => _hasLoadedFileBrowserLocation && _fileBrowserLocation != FileBrowserLocation.Home;

    public MediaBrowserNavNodeViewModel<TImage, TBrush>? SelectedNavNode
    {
        get => _selectedNavNode;
        // The prompt, the navigation bar and the content viewer each depend on whether a
        // navigation node is selected.
        set { if (SetField(ref _selectedNavNode, value)) { OnPropertyChanged(nameof(ShowBrowsePrompt)); OnPropertyChanged(nameof(ShowBrowseNavigationBar)); OnPropertyChanged(nameof(ShowContentViewer)); } }
    }

    public bool ShowSourcesList => IsSearchPanelVisible && HasSessionDevices;

    public bool HasBreadcrumbs
    {
        get => _hasBreadcrumbs;
        set => SetField(ref _hasBreadcrumbs, value);
    }

    public string ContentTitle
    {
        get => _contentTitle;
        set => SetField(ref _contentTitle, value);
    }

    public bool IsGridView
    {
        get => _isGridView;
        set => SetField(ref _isGridView, value);
    }

    public bool IsListView => !IsGridView;

    public bool IsLoading
    {
        get => _isLoading;
        // The browse prompt hides while loading, and device-mode loading state feeds
        // IsContentLoading.
        set { if (SetField(ref _isLoading, value)) { OnPropertyChanged(nameof(ShowBrowsePrompt)); OnPropertyChanged(nameof(IsContentLoading)); OnPropertyChanged(nameof(ShowContentViewer)); } }
    }

    public bool IsBrowseEmpty
    {
        get => _isBrowseEmpty;
        set { if (SetField(ref _isBrowseEmpty, value)) { OnPropertyChanged(nameof(IsContentEmpty)); } }
    }

    public bool HasBrowseResults
    {
        get => _hasBrowseResults;
        set => SetField(ref _hasBrowseResults, value);
    }

    public string BrowseStatusText
    {
        get => _browseStatusText;
        set
        {
            // ContentEmptyText falls back to this text in device mode, so it is re-raised together
            // with ContentStatusText.
            if (SetField(ref _browseStatusText, value))
            {
                OnPropertyChanged(nameof(ContentStatusText));
                OnPropertyChanged(nameof(ContentEmptyText));
            }
        }
    }

    /// <summary>
    /// Typed as non-generic IEnumerable so one list binding can show either collection, even though
    /// their element types differ.
    /// </summary>
    public IEnumerable CurrentContentItems => IsFileBrowserVisible ? FileBrowserEntries : BrowseResults;

    public MediaBrowserContentItemViewModel<TImage, TBrush>? SelectedContentItem
    {
        get => IsFileBrowserVisible ? SelectedFileBrowserEntry : _selectedBrowseContentItem;
        set
        {
            // In file-browser mode the value is forwarded to SelectedFileBrowserEntry; the 'as'
            // cast means a value that is not a file entry clears that selection.
            if (IsFileBrowserVisible)
            {
                SelectedFileBrowserEntry = value as FileBrowserEntryViewModel<TImage, TBrush>;
                return;
            }

            // In device mode only a BrowseItemViewModel is kept; any other type is stored as null.
            if (!SetField(ref _selectedBrowseContentItem, value as BrowseItemViewModel<TImage, TBrush>))
                return;

            NotifySelectedContentItemChanged();
        }
    }

    public bool HasSelectedContentItem => SelectedContentItem is not null;

    public bool CanOpenSelectedContentItem => SelectedContentItem?.CanOpenContent ?? false;

    /// <summary>
    /// A file entry needs both a playable format and at least one playback device. A browse item
    /// only needs IsPlayable. Anything else, including null, cannot be played.
    /// </summary>
    public bool CanPlaySelectedContentItem => SelectedContentItem switch
    {
        FileBrowserEntryViewModel<TImage, TBrush> entry => entry.CanPlay && HasLocalPlaybackDevices,
        BrowseItemViewModel<TImage, TBrush> item => item.IsPlayable,
        _ => false,
    };

    /// <summary>
    /// All three must hold: the file browser is visible, the selected entry is playable, and a
    /// playback device exists.
    /// </summary>
    public bool ShowLocalStreamingControls => IsFileBrowserVisible && (SelectedFileBrowserEntry?.CanPlay ?? false) && HasLocalPlaybackDevices;

    public bool ShowDirectPlayContextAction => !IsFileBrowserVisible && (SelectedContentItem?.CanPlayContent ?? false);

    public string SelectedPrimaryActionText => IsFileBrowserVisible ? "Stream" : "Play";

    /// <summary>
    /// Device mode shows the selected browse item's secondary text, or an empty string when nothing
    /// is selected.
    /// </summary>
    public string SelectedContentStatusText => IsFileBrowserVisible
        ? LocalPlaybackStatusText
        : _selectedBrowseContentItem?.ContentSecondaryText ?? string.Empty;

    /// <summary>
    /// For example, with the browse panel open and device mode showing the prompt (no node
    /// selected, not loading), the viewer stays hidden. Selecting a node hides the prompt and shows
    /// the viewer.
    /// </summary>
    public bool ShowContentViewer => IsBrowsePanelVisible && !ShowBrowsePrompt && (IsFileBrowserVisible || SelectedNavNode is not null);

    public bool IsContentLoading => IsFileBrowserVisible ? IsFileBrowserLoading : IsLoading;

    public bool IsContentEmpty => IsFileBrowserVisible ? IsFileBrowserEmpty : IsBrowseEmpty;

    public string ContentStatusText => IsFileBrowserVisible ? FileBrowserStatusText : BrowseStatusText;

    public string ContentLoadingText => IsFileBrowserVisible ? "Loading folder…" : "Loading…";

    /// <summary>
    /// In device mode a non-blank BrowseStatusText replaces the generic "No items found" message.
    /// </summary>
    public string ContentEmptyText => IsFileBrowserVisible
        ? (HasFileBrowserError ? "This folder was unavailable" : "This folder is empty")
        : string.IsNullOrWhiteSpace(BrowseStatusText) ? "No items found" : BrowseStatusText;

    /// <summary>
    /// Detail text appears only for a file-browser error and then repeats FileBrowserStatusText;
    /// device mode never shows it.
    /// </summary>
    public string ContentEmptyDetailText => IsFileBrowserVisible && HasFileBrowserError
        ? FileBrowserStatusText
        : string.Empty;

    public bool HasContentEmptyDetailText => !string.IsNullOrWhiteSpace(ContentEmptyDetailText);

    public string ContentSecondaryColumnHeader => IsFileBrowserVisible ? "Date modified" : "Artist / Album";

    public string ContentDetailColumnHeader => IsFileBrowserVisible ? "Size" : "Source";

    /// <summary>
    /// Each property raised here reads IsFileBrowserVisible, so this runs whenever the mode flips.
    /// </summary>
    private void NotifyContentPresentationChanged()
    {
        OnPropertyChanged(nameof(CurrentContentItems));
        OnPropertyChanged(nameof(ContentStatusText));
        OnPropertyChanged(nameof(ContentLoadingText));
        OnPropertyChanged(nameof(ContentEmptyText));
        OnPropertyChanged(nameof(ContentEmptyDetailText));
        OnPropertyChanged(nameof(HasContentEmptyDetailText));
        OnPropertyChanged(nameof(ContentSecondaryColumnHeader));
        OnPropertyChanged(nameof(ContentDetailColumnHeader));
        OnPropertyChanged(nameof(IsContentLoading));
        OnPropertyChanged(nameof(IsContentEmpty));
        OnPropertyChanged(nameof(ShowContentViewer));
    }

    /// <summary>
    /// Every property derived from the current selection is raised here, then commands are
    /// re-evaluated because their availability depends on the selection.
    /// </summary>
    private void NotifySelectedContentItemChanged()
    {
        OnPropertyChanged(nameof(HasSelectedContentItem));
        OnPropertyChanged(nameof(CanOpenSelectedContentItem));
        OnPropertyChanged(nameof(CanPlaySelectedContentItem));
        OnPropertyChanged(nameof(ShowLocalStreamingControls));
        OnPropertyChanged(nameof(ShowDirectPlayContextAction));
        OnPropertyChanged(nameof(SelectedPrimaryActionText));
        OnPropertyChanged(nameof(SelectedContentStatusText));
        _ui.InvalidateCommands();
    }

    public string SearchText
    {
        get => _searchText;
        // OnSearchTextChanged runs only when the text really changes, not when the same value is
        // assigned again.
        set { if (SetField(ref _searchText, value)) { OnSearchTextChanged(); } }
    }

    public bool IsSearching
    {
        get => _isSearching;
        set => SetField(ref _isSearching, value);
    }

    public bool IsSearchEmpty
    {
        get => _isSearchEmpty;
        set => SetField(ref _isSearchEmpty, value);
    }

    public bool HasSearchResults
    {
        get => _hasSearchResults;
        set => SetField(ref _hasSearchResults, value);
    }

    public bool HasSearched
    {
        get => _hasSearched;
        set => SetField(ref _hasSearched, value);
    }

    public string SearchStatusText
    {
        get => _searchStatusText;
        set => SetField(ref _searchStatusText, value);
    }

    public bool IncludeTracks
    {
        get => _includeTracks;
        // Each filter flag passes its own property name and new value to OnSearchFilterChanged,
        // and only on an actual change.
        set { if (SetField(ref _includeTracks, value)) { OnSearchFilterChanged(nameof(IncludeTracks), value); } }
    }

    public bool IncludeAlbums
    {
        get => _includeAlbums;
        set { if (SetField(ref _includeAlbums, value)) { OnSearchFilterChanged(nameof(IncludeAlbums), value); } }
    }

    public bool IncludeArtists
    {
        get => _includeArtists;
        set { if (SetField(ref _includeArtists, value)) { OnSearchFilterChanged(nameof(IncludeArtists), value); } }
    }

    public bool IncludePlaylists
    {
        get => _includePlaylists;
        set { if (SetField(ref _includePlaylists, value)) { OnSearchFilterChanged(nameof(IncludePlaylists), value); } }
    }

    public bool IsSearchPanelVisible
    {
        get => _isSearchPanelVisible;
        // The sources list and the browse prompt both read this flag.
        set { if (SetField(ref _isSearchPanelVisible, value)) { OnPropertyChanged(nameof(ShowSourcesList)); OnPropertyChanged(nameof(ShowBrowsePrompt)); } }
    }

    public bool IsBrowsePanelVisible
    {
        get => _isBrowsePanelVisible;
        // Every property built from IsDeviceBrowseVisible or from panel visibility is re-raised
        // here.
        set { if (SetField(ref _isBrowsePanelVisible, value)) { OnPropertyChanged(nameof(IsDeviceBrowseVisible)); OnPropertyChanged(nameof(ShowBrowsePrompt)); OnPropertyChanged(nameof(ShowBrowseNavigationBar)); OnPropertyChanged(nameof(ShowContentViewer)); } }
    }

    /// <summary>
    /// For example, device mode with no node selected shows the prompt once loading ends, and hides
    /// it while IsLoading is true.
    /// </summary>
    public bool ShowBrowsePrompt => IsDeviceBrowseVisible && SelectedNavNode is null && !IsLoading;

    /// <summary>
    /// File-browser mode always shows the bar; device mode shows it only after a node is selected.
    /// </summary>
    public bool ShowBrowseNavigationBar => IsFileBrowserVisible || (IsDeviceBrowseVisible && SelectedNavNode is not null);

    /// <summary>
    /// Get-only, so every command is assigned once during construction and never replaced.
    /// </summary>
    public System.Windows.Input.ICommand ToggleViewCommand { get; }
    public System.Windows.Input.ICommand GoBackCommand { get; }
    public System.Windows.Input.ICommand GoForwardCommand { get; }
    public System.Windows.Input.ICommand NavigateUpCommand { get; }
    public System.Windows.Input.ICommand NavigateHomeCommand { get; }
    public System.Windows.Input.ICommand NavigateBreadcrumbCommand { get; }
    public System.Windows.Input.ICommand ClearSearchCommand { get; }
    public System.Windows.Input.ICommand ShowSearchCommand { get; }
    public System.Windows.Input.ICommand ShowBrowseModeCommand { get; }
    public System.Windows.Input.ICommand NavigateToPathCommand { get; }
    public System.Windows.Input.ICommand RefreshNavigationNodeCommand { get; }
    public System.Windows.Input.ICommand ToggleFavoriteCommand { get; }
    public System.Windows.Input.ICommand ActivateContentItemCommand { get; }
    public System.Windows.Input.ICommand OpenInExplorerCommand { get; }
    public System.Windows.Input.ICommand PlayContentItemCommand { get; }
    public System.Windows.Input.ICommand PlayNextContentItemCommand { get; }
    public System.Windows.Input.ICommand AddContentItemToQueueCommand { get; }
    public System.Windows.Input.ICommand RefreshContentCommand { get; }
    public System.Windows.Input.ICommand SearchPlayNowCommand { get; }
    public System.Windows.Input.ICommand SearchPlayNextCommand { get; }
    public System.Windows.Input.ICommand SearchAddToQueueCommand { get; }
}
