/*
 * Holds the bindable state of a media browser window that switches between a local file browser
 * and a device browse view, alongside a search panel. Many read-only properties choose between
 * file-browser state and device-browse state by reading IsFileBrowserVisible. For that reason,
 * each setter of an underlying value raises change notifications for the computed properties that
 * read it. NotifyContentPresentationChanged and NotifySelectedContentItemChanged group those
 * notifications, and CommandManager.InvalidateRequerySuggested makes WPF re-evaluate command
 * CanExecute after a selection or mode change. The chosen local playback device is written to user
 * settings under a fixed path and key.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Models;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Search;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.CoreServices.Hardware;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Media;
using ValsaNia.Contracts.Media.Models;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.MediaBrowser.Devices;
using ValsaNia.Features.MediaBrowser.Models;
using ValsaNia.Features.MediaBrowser.Protocols;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Controls;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel : BaseViewModel,
    IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
{
    /// <summary>
    /// ShowSourcesList reads this flag, so a change here also re-raises ShowSourcesList.
    /// </summary>
    public bool HasSessionDevices
    {
        get => field;
        set { if (SetField(ref field, value)) OnPropertyChanged(nameof(ShowSourcesList)); }
    }

    public bool IsInitializingSession { get => field; set => SetField(ref field, value); }

    /// <summary>
    /// Built with nameof, so the value stays equal to the class name if the class is renamed.
    /// </summary>
    private const string AcquisitionOwner = nameof(MediaBrowserWindowViewModel);
    private readonly CrossDeviceSearchAggregator _searchAggregator;
    private readonly CrossDeviceBrowseAggregator _browseAggregator;
    private readonly FileBrowserService _fileBrowserService;
    private readonly BrowseSourceFavoritesService _browseSourceFavoritesService;
    private readonly WindowsShellIconService _windowsShellIconService;
    private readonly LocalFilePlaybackService _localFilePlaybackService;
    private readonly IDispatcherService _dispatcherService;
    private readonly INotificationService _notificationService;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IAudioComponentUtilitiesResolver _utilitiesResolver;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IDeviceControlEntitlementService _deviceControlEntitlementService;
    private readonly IThemeService _themeService;
    private readonly IUserSettings _userSettings;
    private readonly IUsageTelemetry _usageTelemetry;
    /// <summary>
    /// Each kind of background work has its own cancellation source, so cancelling a search does
    /// not cancel a browse, session or folder load.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _browseCts;
    private CancellationTokenSource? _sessionCts;
    private CancellationTokenSource? _fileBrowserCts;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread, so handlers can touch bound
    /// properties directly.
    /// </summary>
    private readonly DispatcherTimer _debounceTimer;
    private bool _disposed;
    private bool _hasLoadedFileBrowserLocation;
    private bool _isSynchronizingFileBrowserTree;
    private bool _isSynchronizingDeviceTree;
    private MediaBrowserNavNodeViewModel? _selectedNavNode;
    private BrowseItemViewModel? _selectedBrowseContentItem;

    public event Action<MediaBrowserNavNodeViewModel>? NavNodeBringIntoViewRequested;

    /// <summary>
    /// Only a non-null device is written to settings, so clearing the selection leaves the last
    /// stored id in place. Commands are re-queried because playback commands can depend on whether
    /// a device is chosen.
    /// </summary>
    public BrowsingSessionDeviceViewModel? SelectedLocalPlaybackDevice
    {
        get => field;
        set
        {
            if (!SetField(ref field, value)) return;
            if (value is not null)
            {
                _userSettings.SetValue("MediaBrowser/FileBrowser", "PlaybackDeviceId", value.Id);
            }
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Computed from the collection count with no backing field. Bindings see a change only when
    /// OnPropertyChanged is raised for this name.
    /// </summary>
    public bool HasLocalPlaybackDevices => LocalPlaybackDevices.Count > 0;

    public string? LocalPlaybackStatusText
    {
        get => _localPlaybackStatusText;
        // SelectedContentStatusText returns this text in file-browser mode, so it is re-raised
        // here.
        set { if (SetField(ref _localPlaybackStatusText, value)) OnPropertyChanged(nameof(SelectedContentStatusText)); }
    }

    public bool HasFavorites => FavoriteEntries.Count > 0;

    public FileBrowserEntryViewModel? SelectedFileBrowserEntry
    {
        get => field;
        set
        {
            // SetField returns false for an unchanged value, which skips the status recomputation
            // and command re-query.
            if (!SetField(ref field, value)) return;
            // SelectedContentItem forwards to this property while the file browser is shown, so
            // both names are raised.
            OnPropertyChanged(nameof(SelectedContentItem));
            NotifySelectedContentItemChanged();
            // Arms are tested in order, so playability is checked before IsDirectory. Example: an
            // entry with the default Kind, CanPlay true and an empty LocalPlaybackDevices list
            // falls through to the second CanPlay arm and shows the no-device message. Any entry
            // whose Kind is not the default gets an empty status.
            LocalPlaybackStatusText = value switch
            {
                null => string.Empty,
                _ when value.Kind != default(FileBrowserEntryKind) => string.Empty,
                { CanPlay: true } when HasLocalPlaybackDevices => string.Empty,
                { CanPlay: true } => "No compatible playback device is available.",
                { IsDirectory: true } => string.Empty,
                _ => "This file is not a supported audio format."
            };
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Flipping the mode changes what every mode-dependent property returns. For that reason, the
    /// content, selection and navigation-bar properties are all re-raised together and commands are
    /// re-queried.
    /// </summary>
    public bool IsFileBrowserVisible
    {
        get => field;
        set
        {
            if (SetField(ref field, value))
            {
                OnPropertyChanged(nameof(IsDeviceBrowseVisible));
                OnPropertyChanged(nameof(ShowBrowsePrompt));
                OnPropertyChanged(nameof(ShowBrowseNavigationBar));
                NotifyContentPresentationChanged();
                OnPropertyChanged(nameof(SelectedContentItem));
                NotifySelectedContentItemChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// True only when the browse panel is shown and the file browser is not. Both setters re-raise
    /// this property.
    /// </summary>
    public bool IsDeviceBrowseVisible => IsBrowsePanelVisible && !IsFileBrowserVisible;

    public bool IsFileBrowserLoading
    {
        get => field;
        set { if (SetField(ref field, value)) OnPropertyChanged(nameof(IsContentLoading)); }
    }

    public bool IsFileBrowserEmpty
    {
        get => field;
        set { if (SetField(ref field, value)) OnPropertyChanged(nameof(IsContentEmpty)); }
    }

    public string? FileBrowserStatusText
    {
        get => _fileBrowserStatusText;
        set
        {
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
        get => field;
        set
        {
            if (SetField(ref field, value))
            {
                OnPropertyChanged(nameof(ContentEmptyText));
                OnPropertyChanged(nameof(ContentEmptyDetailText));
                OnPropertyChanged(nameof(HasContentEmptyDetailText));
            }
        }
    }

    public string? NavigateToPath
    {
        get => _navigateToPath;
        set => SetField(ref _navigateToPath, value);
    }

    /// <summary>
    /// False until a folder location has loaded, and false again at Home, where there is no parent
    /// to move to.
    /// </summary>
    public bool CanNavigateFileBrowserUp =>
        _hasLoadedFileBrowserLocation &&
        _fileBrowserLocation != FileBrowserLocation.Home;

    public MediaBrowserNavNodeViewModel? SelectedNavNode
    {
        get => _selectedNavNode;
        set
        {
            // ShowBrowsePrompt, ShowBrowseNavigationBar and ShowContentViewer all test
            // SelectedNavNode for null, so they are re-raised on each change.
            if (SetField(ref _selectedNavNode, value))
            {
                OnPropertyChanged(nameof(ShowBrowsePrompt));
                OnPropertyChanged(nameof(ShowBrowseNavigationBar));
                OnPropertyChanged(nameof(ShowContentViewer));
            }
        }
    }

    /// <summary>
    /// The sources list needs both the search panel and at least one session device.
    /// </summary>
    public bool ShowSourcesList => IsSearchPanelVisible && HasSessionDevices;

    public bool HasBreadcrumbs { get => field; set => SetField(ref field, value); }

    public string? ContentTitle { get => _contentTitle; set => SetField(ref _contentTitle, value); }

    public bool IsGridView { get => _isGridView; set => SetField(ref _isGridView, value); }
    public bool IsListView => !IsGridView;

    public bool IsLoading
    {
        get => field;
        // ShowBrowsePrompt hides while loading, and IsContentLoading and ShowContentViewer read
        // this flag in device mode, so all three are re-raised.
        set { if (SetField(ref field, value)) { OnPropertyChanged(nameof(ShowBrowsePrompt)); OnPropertyChanged(nameof(IsContentLoading)); OnPropertyChanged(nameof(ShowContentViewer)); } }
    }

    public bool IsBrowseEmpty { get => field; set { if (SetField(ref field, value)) OnPropertyChanged(nameof(IsContentEmpty)); } }
    public bool HasBrowseResults { get => field; set => SetField(ref field, value); }

    public string? BrowseStatusText
    {
        get => _browseStatusText;
        set
        {
            if (SetField(ref _browseStatusText, value))
            {
                OnPropertyChanged(nameof(ContentStatusText));
                OnPropertyChanged(nameof(ContentEmptyText));
            }
        }
    }
    /// <summary>
    /// Typed as IEnumerable because the two modes bind collections of different item view models.
    /// </summary>
    public IEnumerable CurrentContentItems => IsFileBrowserVisible
        ? FileBrowserEntries
        : BrowseResults;

    public MediaBrowserContentItemViewModel? SelectedContentItem
    {
        // The selection is stored per mode. In file mode it lives in SelectedFileBrowserEntry and
        // in device mode in _selectedBrowseContentItem, so switching modes shows that mode's own
        // previous selection.
        get => IsFileBrowserVisible
            ? SelectedFileBrowserEntry
            : _selectedBrowseContentItem;
        set
        {
            // Because of the as casts, a value of the other mode's type is stored as null rather
            // than rejected.
            if (IsFileBrowserVisible)
                SelectedFileBrowserEntry = value as FileBrowserEntryViewModel;
            else
            {
                // Nothing is raised when the stored item is unchanged. The file-mode branch gets
                // its notifications from the SelectedFileBrowserEntry setter.
                if (!SetField(ref _selectedBrowseContentItem, value as BrowseItemViewModel)) return;
                NotifySelectedContentItemChanged();
            }
        }
    }

    public bool HasSelectedContentItem => SelectedContentItem is not null;
    public bool CanOpenSelectedContentItem => SelectedContentItem?.CanOpenContent ?? false;
    /// <summary>
    /// A file entry is playable only if it can play and a local device exists. A browse item relies
    /// on its own IsPlayable flag, and a null selection gives false.
    /// </summary>
    public bool CanPlaySelectedContentItem => SelectedContentItem switch
    {
        FileBrowserEntryViewModel fileEntry => fileEntry.CanPlay && HasLocalPlaybackDevices,
        BrowseItemViewModel browseItem => browseItem.IsPlayable,
        _ => false
    };
    /// <summary>
    /// Streaming controls need file mode, a playable selected entry and at least one local playback
    /// device.
    /// </summary>
    public bool ShowLocalStreamingControls => IsFileBrowserVisible &&
                                              SelectedFileBrowserEntry?.CanPlay == true &&
                                              HasLocalPlaybackDevices;
    public bool ShowDirectPlayContextAction => !IsFileBrowserVisible &&
                                                SelectedContentItem?.CanPlayContent == true;
    public string SelectedPrimaryActionText => IsFileBrowserVisible ? "Stream" : "Play";
    /// <summary>
    /// In file mode this reads the text computed by the SelectedFileBrowserEntry setter. In device
    /// mode it reads the selected browse item's secondary text, or an empty string when nothing is
    /// selected.
    /// </summary>
    public string SelectedContentStatusText => IsFileBrowserVisible
        ? LocalPlaybackStatusText!
        : _selectedBrowseContentItem?.ContentSecondaryText ?? string.Empty;
    /// <summary>
    /// Example: with the browse panel shown, the file browser hidden, no nav node and not loading,
    /// ShowBrowsePrompt is true, so the viewer stays hidden and the prompt shows instead.
    /// </summary>
    public bool ShowContentViewer => IsBrowsePanelVisible && !ShowBrowsePrompt &&
                                     (IsFileBrowserVisible || SelectedNavNode is not null);
    public bool IsContentLoading => IsFileBrowserVisible ? IsFileBrowserLoading : IsLoading;
    public bool IsContentEmpty => IsFileBrowserVisible ? IsFileBrowserEmpty : IsBrowseEmpty;
    public string? ContentStatusText => IsFileBrowserVisible ? FileBrowserStatusText : BrowseStatusText;
    public string ContentLoadingText => IsFileBrowserVisible ? "Loading folder…" : "Loading…";
    /// <summary>
    /// In file mode the text depends on the error flag. In device mode a blank status gives "No
    /// items found", and otherwise the status text itself becomes the empty-state message.
    /// </summary>
    public string ContentEmptyText => IsFileBrowserVisible
        ? HasFileBrowserError ? "This folder was unavailable" : "This folder is empty"
        : string.IsNullOrWhiteSpace(BrowseStatusText) ? "No items found" : BrowseStatusText!;
    /// <summary>
    /// Detail text appears only for a file-browser error, and it carries FileBrowserStatusText.
    /// </summary>
    public string ContentEmptyDetailText => IsFileBrowserVisible && HasFileBrowserError
        ? FileBrowserStatusText!
        : string.Empty;
    public bool HasContentEmptyDetailText => !string.IsNullOrWhiteSpace(ContentEmptyDetailText);
    public string ContentSecondaryColumnHeader => IsFileBrowserVisible ? "Date modified" : "Artist / Album";
    public string ContentDetailColumnHeader => IsFileBrowserVisible ? "Size" : "Source";

    /// <summary>
    /// Raises every property whose value depends on IsFileBrowserVisible. A new mode-dependent
    /// content property has to be added here or its binding will keep the old mode's value.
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
    /// Raises every selection-derived property and re-queries commands. It is called from both the
    /// file-entry path and the browse-item path of SelectedContentItem.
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
        CommandManager.InvalidateRequerySuggested();
    }

    public string? SearchText
    {
        get => _searchText;
        // OnSearchTextChanged runs only when the text actually differs, so assigning the same text
        // does not restart a search.
        set { if (SetField(ref _searchText, value)) OnSearchTextChanged(); }
    }

    public bool IsSearching { get => field; set => SetField(ref field, value); }
    public bool IsSearchEmpty { get => field; set => SetField(ref field, value); }
    public bool HasSearchResults { get => field; set => SetField(ref field, value); }
    public bool HasSearched { get => field; set => SetField(ref field, value); }
    public string? SearchStatusText { get => _searchStatusText; set => SetField(ref _searchStatusText, value); }

    /// <summary>
    /// Settings path used for the search filter options.
    /// </summary>
    private const string SearchFilterSettingsPath = "MediaBrowser/SearchFilter";

    public bool IncludeTracks
    {
        get => _includeTracks;
        // Each filter reports its own name and new value to OnSearchFilterChanged, and only when
        // the value changes.
        set { if (SetField(ref _includeTracks, value)) OnSearchFilterChanged(nameof(IncludeTracks), value); }
    }

    public bool IncludeAlbums
    {
        get => _includeAlbums;
        set { if (SetField(ref _includeAlbums, value)) OnSearchFilterChanged(nameof(IncludeAlbums), value); }
    }

    public bool IncludeArtists
    {
        get => _includeArtists;
        set { if (SetField(ref _includeArtists, value)) OnSearchFilterChanged(nameof(IncludeArtists), value); }
    }

    public bool IncludePlaylists
    {
        get => _includePlaylists;
        set { if (SetField(ref _includePlaylists, value)) OnSearchFilterChanged(nameof(IncludePlaylists), value); }
    }

    /// <summary>
    /// Settings path used for per-source inclusion options.
    /// </summary>
    private const string SourceInclusionSettingsPath = "MediaBrowser/SourceInclusion";

    public bool IsSearchPanelVisible
    {
        get => field;
        set
        {
            // ShowSourcesList and ShowBrowsePrompt both depend on this flag.
            if (SetField(ref field, value))
            {
                OnPropertyChanged(nameof(ShowSourcesList));
                OnPropertyChanged(nameof(ShowBrowsePrompt));
            }
        }
    }

    public bool IsBrowsePanelVisible
    {
        get => field;
        set
        {
            // Every property built on IsDeviceBrowseVisible or ShowContentViewer is re-raised,
            // because both read this flag.
            if (SetField(ref field, value))
            {
                OnPropertyChanged(nameof(IsDeviceBrowseVisible));
                OnPropertyChanged(nameof(ShowBrowsePrompt));
                OnPropertyChanged(nameof(ShowBrowseNavigationBar));
                OnPropertyChanged(nameof(ShowContentViewer));
            }
        }
    }

    /// <summary>
    /// The prompt shows in device mode only before a node is chosen and while nothing is loading.
    /// </summary>
    public bool ShowBrowsePrompt => IsDeviceBrowseVisible && SelectedNavNode is null && !IsLoading;
    /// <summary>
    /// The file browser always has a navigation bar. Device browsing gets one only after a node is
    /// selected.
    /// </summary>
    public bool ShowBrowseNavigationBar => IsFileBrowserVisible || (IsDeviceBrowseVisible && SelectedNavNode is not null);

    /// <summary>
    /// Get-only properties can be assigned only in a constructor or initializer, so the command set
    /// is fixed once the view model is built.
    /// </summary>
    public ICommand ToggleViewCommand { get; }
    public ICommand GoBackCommand { get; }
    public ICommand GoForwardCommand { get; }
    public ICommand NavigateUpCommand { get; }
    public ICommand NavigateHomeCommand { get; }
    public ICommand NavigateBreadcrumbCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand ShowSearchCommand { get; }
    public ICommand ShowBrowseModeCommand { get; }
    public ICommand NavigateToPathCommand { get; }
    public ICommand RefreshNavigationNodeCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand ActivateContentItemCommand { get; }
    public ICommand OpenInExplorerCommand { get; }
    public ICommand PlayContentItemCommand { get; }
    public ICommand PlayNextContentItemCommand { get; }
    public ICommand AddContentItemToQueueCommand { get; }
    public ICommand RefreshContentCommand { get; }
    public ICommand SearchPlayNowCommand { get; }
    public ICommand SearchPlayNextCommand { get; }
    public ICommand SearchAddToQueueCommand { get; }
}
