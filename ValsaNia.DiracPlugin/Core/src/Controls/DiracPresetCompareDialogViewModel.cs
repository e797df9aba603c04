/*
 * Runs a guided sound comparison. It builds the item list for the selected mode (Dirac profiles,
 * Presets or user-built Sound Control groups), applies one item at a time to the devices, can seek
 * the music player back to a chosen passage after each switch, and shows now-playing and playback
 * state. The constructor wires commands, the wizard flow and the restored state; InitializeAsync
 * registers for notifications and loads device data; Cleanup saves, cancels _lifetime and
 * unregisters. Capabilities can be swapped when the selected devices change, so asynchronous reads
 * capture one and discard their result if it was replaced. Device changes arriving while busy are
 * deferred through _deviceContextPending.
 */
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Presentation;
using ValsaNia.DiracPlugin.Features.Dirac.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

/// <summary>
/// A listener's guided session for listening to the same material through different
/// Dirac profiles, Presets or Sound Control groups.
/// </summary>
public partial class DiracPresetCompareDialogViewModel : DiracViewModel,
    INotificationListner<NowPlayingChangedNotification>,
    INotificationListner<DiracActivePresetChangedNotification>,
    INotificationListner<ActiveComponentChangedNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DiracDeviceActions? _actions;
    /// <summary>
    /// Value given to the Dirac Off item. HighlightActivePreset also uses it when no profile is
    /// active and Dirac is disabled, so the Off item is marked current.
    /// </summary>
    private const string DiracOffValue = "0";
    private IDiracPresetSelectionCapability? _diracCapability;
    private readonly IPresetsService? _presetsService;
    private readonly SoundControlComparisonService? _soundControls;
    private IReadOnlyCollection<DiracPreset> _diracProfiles;
    /// <summary>
    /// Display names applied by position to the loaded Dirac profiles in RebuildComparisonItems.
    /// </summary>
    private readonly string[] _profileNameOverrides;
    private IPlaybackPositionControlCapability? _playbackPositionCapability;
    private INowPlayingUpdatesCapability? _nowPlayingCapability;
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private string _musicPlayerComponentId;
    /// <summary>
    /// Cancels the running position polling loop; replaced by each StartPositionPolling call.
    /// </summary>
    private CancellationTokenSource? _positionPollCts;
    /// <summary>
    /// Album art URL last requested. A finished download updates the image only if this still
    /// matches.
    /// </summary>
    private string? _loadedAlbumArtUrl;
    /// <summary>
    /// Mode the current ComparisonItems were built for; null until the first rebuild.
    /// </summary>
    private SoundComparisonMode? _loadedMode;
    private bool _initialized;
    private bool _cleanedUp;
    /// <summary>
    /// Set once Sound Controls mode has been loaded or groups were restored. It gates creation of
    /// the default groups and the sound-control reads during initialization and device changes.
    /// </summary>
    private bool _soundControlsVisited;
    /// <summary>
    /// Counter for naming new groups.
    /// </summary>
    private int _groupNumber;
    private bool _includeDiracOff = true;
    private bool _restartPassageOnSwitch = true;
    /// <summary>
    /// Set when a device change arrives while busy. The finally blocks of the busy operations call
    /// RefreshDeviceContextAsync again to apply it.
    /// </summary>
    private bool _deviceContextPending;
    private string _soundControlsStatus = "Read the sound controls available on your selected amplifier and music player.";

    /// <summary>
    /// The Audio Control selections used by device-dependent comparison modes.
    /// </summary>
    public ComparisonDevicesViewModel? DeviceContext { get; }
    public bool HasComparisonItems => ComparisonItems.Count > 0;
    public bool HasNoComparisonItems => !HasComparisonItems;
    public bool CanEditSetup => IsSetupMode && CanRunComparison;
    public bool IsDiracAvailable => _diracCapability is not null;

    public ObservableCollection<ComparisonItemViewModel> ComparisonItems { get; } = [];
    public ObservableCollection<ComparisonItemViewModel> ActiveComparisonItems { get; } = [];
    public ObservableCollection<SoundControlTarget> AvailableSoundControls { get; } = [];
    /// <summary>
    /// All groups, kept apart from ComparisonItems so they survive switching to another mode and
    /// back.
    /// </summary>
    private readonly List<SoundControlComparisonGroupViewModel> _soundControlGroups = [];
    /// <summary>
    /// Remembered IsSelected per item value for the Dirac and Presets modes.
    /// </summary>
    private readonly Dictionary<SoundComparisonMode, Dictionary<string, bool>> _selectionByMode = [];

    public string DeviceUsageExplanation => SelectedMode switch
    {
        SoundComparisonMode.DiracProfiles => "Dirac profiles apply to the selected amplifier.",
        SoundComparisonMode.SoundControls => "Your groups stay here when you change amplifiers.",
        _ => "Presets use the devices saved in their actions.",
    };

    public bool IsDiracProfilesSelected
    {
        get => SelectedMode == SoundComparisonMode.DiracProfiles;
        set
        {
            // Setting false is ignored in all three of these properties; only setting true
            // switches the mode.
            if (value) SelectedMode = SoundComparisonMode.DiracProfiles;
        }
    }

    public bool IsValsaNiaPresetsSelected
    {
        get => SelectedMode == SoundComparisonMode.Presets;
        set
        {
            if (value) SelectedMode = SoundComparisonMode.Presets;
        }
    }

    public bool IsSoundControlsSelected
    {
        get => SelectedMode == SoundComparisonMode.SoundControls;
        set
        {
            if (value) SelectedMode = SoundComparisonMode.SoundControls;
        }
    }

    private SoundComparisonMode _selectedMode;

    public SoundComparisonMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            // Refused when setup cannot be edited (on the Listen step or while busy). A change
            // rebuilds the items, returns the wizard to Mode, and starts mode-specific loading
            // without awaiting it: the active Dirac profile or the sound controls.
            if (!CanEditSetup || !SetField(ref _selectedMode, value)) return;
            OnPropertyChanged(nameof(IsDiracProfilesSelected));
            OnPropertyChanged(nameof(IsValsaNiaPresetsSelected));
            OnPropertyChanged(nameof(IsSoundControlsSelected));
            OnPropertyChanged(nameof(DeviceUsageExplanation));
            LoadComparisonItems();
            ResetListeningState();

            if (IsDiracProfilesSelected)
                _ = HighlightActivePreset();
            if (IsSoundControlsSelected)
                _ = RefreshSoundControlsAsync();
        }
    }

    public bool IncludeDiracOff
    {
        get => _includeDiracOff;
        set
        {
            // Rebuilds only in Dirac mode and keeps the current wizard step. The value is saved in
            // any mode.
            if (!CanEditSetup || !SetField(ref _includeDiracOff, value)) return;
            if (IsDiracProfilesSelected)
            {
                LoadComparisonItems();
                ResetListeningState(returnToMode: false);
                _ = HighlightActivePreset();
            }

            SaveComparisonState();
        }
    }

    private bool _executeAllPresetActions;

    public bool ExecuteAllPresetActions
    {
        get => _executeAllPresetActions;
        set
        {
            // Same pattern as IncludeDiracOff: the Preset list is rebuilt only in Presets mode,
            // because this flag chooses between all Presets and only those with Sound Controls.
            if (!CanEditSetup || !SetField(ref _executeAllPresetActions, value)) return;
            if (IsValsaNiaPresetsSelected)
            {
                LoadComparisonItems();
                ResetListeningState(returnToMode: false);
            }

            OnPropertyChanged(nameof(PresetBehaviorExplanation));
            SaveComparisonState();
        }
    }

    public string PresetBehaviorExplanation => ExecuteAllPresetActions
        ? "Every action in the activated Preset will run, including device, input and playback actions."
        : "Only the activated Preset's Sound Controls are applied. Other actions are skipped. Presets without Sound Controls are hidden.";

    public bool RestartPassageOnSwitch
    {
        get => _restartPassageOnSwitch;
        set
        {
            // Not gated by CanEditSetup, so it can change while listening; it takes effect on the
            // next activation.
            if (!SetField(ref _restartPassageOnSwitch, value)) return;
            OnPropertyChanged(nameof(PassageBehaviorExplanation));
            SaveComparisonState();
        }
    }

    private bool _isLoadingSoundControls;

    /// <summary>True while the selected devices' sound controls are being read.</summary>
    public bool IsLoadingSoundControls
    {
        get => _isLoadingSoundControls;
        private set
        {
            // Loading changes CanRunComparison, so setup editing, feedback and command states are
            // re-evaluated. Saving is suppressed while loading is true.
            if (!SetField(ref _isLoadingSoundControls, value)) return;
            OnPropertyChanged(nameof(CanEditSetup));
            NotifySetupState();
            RefreshCommands();
        }
    }

    public string SoundControlsStatus
    {
        get => _soundControlsStatus;
        private set => SetField(ref _soundControlsStatus, value);
    }

    public string EmptyListMessage => SelectedMode switch
    {
        SoundComparisonMode.DiracProfiles => IsDiracAvailable
            ? "No Dirac profiles are available. Include Dirac Off to compare the uncorrected signal."
            : "Select an amplifier with Dirac to compare its profiles.",
        SoundComparisonMode.Presets => ExecuteAllPresetActions
            ? "No saved HiFi Control Presets are available."
            : "No saved Presets contain Sound Controls. Go Back and turn on Run all Preset actions to include other Presets.",
        _ => "Add a group, then add the sound controls you want to compare.",
    };

    private string _currentPresetName = string.Empty;

    public string CurrentPresetName
    {
        get => _currentPresetName;
        set => SetField(ref _currentPresetName, value);
    }

    private string _trackName = string.Empty;

    public string TrackName
    {
        get => _trackName;
        set => SetField(ref _trackName, value);
    }

    private string _artists = string.Empty;

    public string Artists
    {
        get => _artists;
        set => SetField(ref _artists, value);
    }

    private ImageData? _albumArtSource;

    public ImageData? AlbumArtSource
    {
        get => _albumArtSource;
        set => SetField(ref _albumArtSource, value);
    }

    private string _positionDisplay = "--:--";

    public string PositionDisplay
    {
        get => _positionDisplay;
        set => SetField(ref _positionDisplay, value);
    }

    private int _seekPositionSeconds;

    public int SeekPositionSeconds
    {
        get => _seekPositionSeconds;
        set => SetField(ref _seekPositionSeconds, value);
    }

    private string _seekPositionText = "0:00";

    public string SeekPositionText
    {
        get => _seekPositionText;
        set
        {
            // Each change is parsed again. On invalid text, SeekPositionSeconds keeps its last
            // valid value and the Passage step shows a validation message.
            if (!SetField(ref _seekPositionText, value)) return;
            TryParseSeekPosition(value);
        }
    }

    private bool _isRunning;

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // Serves as the execution lock for applying items and restarting the passage. While
            // true, CanRunComparison is false, which blocks further activations and setup edits.
            if (!SetField(ref _isRunning, value)) return;
            OnPropertyChanged(nameof(CanEditSetup));
            NotifySetupState();
            RefreshCommands();
        }
    }

    private string _statusText = "Press Next to begin comparing.";

    public string StatusText
    {
        get => _statusText;
        set
        {
            // WizardFeedback often shows StatusText, so it is raised with each change.
            if (SetField(ref _statusText, value)) OnPropertyChanged(nameof(WizardFeedback));
        }
    }

    public event Action? RequestClose;

    public ICommand NextPresetCommand { get; }
    public ICommand PreviousPresetCommand { get; }
    public ICommand RestartPresetCommand { get; }
    public ICommand ActivatePresetCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand AddGroupCommand { get; }
    public ICommand RefreshSoundControlsCommand { get; }

    public DiracPresetCompareDialogViewModel(
        IDiracPresetSelectionCapability? diracCapability,
        IPlaybackPositionControlCapability? playbackPositionCapability,
        INowPlayingUpdatesCapability? nowPlayingCapability,
        IPresetsService? presetsService,
        string musicPlayerComponentId,
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IReadOnlyCollection<DiracPreset> presets,
        IDevelopmentTools developmentTools,
        SoundControlComparisonService? soundControls = null,
        ComparisonDevicesViewModel? deviceContext = null,
        SoundComparisonStateService? stateService = null,
        DiracDeviceActions? actions = null)
    {
        _actions = actions;
        _diracCapability = diracCapability;
        _presetsService = presetsService;
        _soundControls = soundControls;
        _stateService = stateService;
        DeviceContext = deviceContext;
        _diracProfiles = presets.ToArray();
        _playbackPositionCapability = playbackPositionCapability;
        _nowPlayingCapability = nowPlayingCapability;
        _musicPlayerComponentId = musicPlayerComponentId;
        _notificationService = notificationService;
        _dispatcherService = dispatcherService;
        _profileNameOverrides = developmentTools.DiracProfileNameOverrides ?? Array.Empty<string>();
        // Without a Dirac capability the dialog starts in Sound Controls mode; a restored state
        // can replace this.
        _selectedMode = diracCapability is null
            ? SoundComparisonMode.SoundControls
            : SoundComparisonMode.DiracProfiles;

        // The listening commands need the Listen step and no work in progress. Restart also needs
        // a position capability, and Activate needs a comparison item as its parameter.
        NextPresetCommand = CreateCommand(async _ => await CycleAsync(1),
            _ => IsComparisonActive && CanRunComparison);
        PreviousPresetCommand = CreateCommand(async _ => await CycleAsync(-1),
            _ => IsComparisonActive && CanRunComparison);
        RestartPresetCommand = CreateCommand(async _ => await RestartPassageAsync(),
            _ => IsComparisonActive && CanRunComparison && _playbackPositionCapability is not null);
        ActivatePresetCommand = CreateCommand(
            async item =>
            {
                if (item is ComparisonItemViewModel profile)
                    await ActivateComparisonItemAsync(profile);
            },
            item => IsComparisonActive && CanRunComparison && item is ComparisonItemViewModel);
        AddGroupCommand = CreateCommand(_ => AddSoundControlGroup(), _ => CanEditSetup);
        RefreshSoundControlsCommand = CreateCommand(async _ => await RefreshSoundControlsAsync(), _ => CanEditSetup);
        CloseCommand = CreateCommand(_ => Close());

        // The flow runs first because it creates the wizard commands and subscribes to
        // ComparisonItems changes. The state restore then fills that collection and relies on
        // both.
        InitializeComparisonFlow();
        InitializeComparisonState();
    }

    public async Task InitializeAsync()
    {
        // Runs once. Profiles are fetched only when none were passed in, sound controls are read
        // only if that mode has been used, and polling starts only with a position capability.
        if (_initialized || _cleanedUp) return;
        _initialized = true;
        DeviceContext?.Initialize();
        _notificationService.RegisterListener(this, true);
        if (_presetsService is not null)
            _presetsService.PresetsChanged += OnPresetsChanged;
        if (_diracProfiles.Count == 0)
            await LoadDiracProfilesAsync();
        await HighlightActivePreset();
        await UpdateNowPlaying();
        await RefreshPlaybackStateAsync();
        if (_soundControlsVisited)
            await RefreshSoundControlsAsync();
        if (!_cleanedUp && _playbackPositionCapability is not null)
            StartPositionPolling();
    }

    private async Task LoadDiracProfilesAsync()
    {
        // Failures keep the previous profiles. The result is dropped if the dialog closed or the
        // amplifier changed meanwhile.
        var capability = _diracCapability;
        if (capability is null) return;
        try
        {
            var presets = await capability.GetPresets();
            if (_cleanedUp || !ReferenceEquals(capability, _diracCapability)) return;
            _diracProfiles = presets;
            if (IsDiracProfilesSelected)
                LoadComparisonItems();
        }
        catch { }
    }

    public async Task RefreshDeviceContextAsync()
    {
        if (_cleanedUp || DeviceContext is null) return;
        // Continues only when Refresh reports a change or an earlier change is still pending.
        // While busy, the change is only recorded, and the finally block of the busy operation
        // applies it.
        if (!DeviceContext.Refresh() && !_deviceContextPending) return;
        if (!CanRunComparison)
        {
            _deviceContextPending = true;
            return;
        }
        _deviceContextPending = false;
        // Capabilities are resolved again from the new selections. Everything tied to the previous
        // devices (profiles, track info, position, playback state) is cleared before reloading.
        StopPositionPolling();
        _diracCapability = DeviceContext.FindCapability<IDiracPresetSelectionCapability>(AudioComponentType.Amplifier);
        _playbackPositionCapability = DeviceContext.FindCapability<IPlaybackPositionControlCapability>(AudioComponentType.MusicPlayer);
        _nowPlayingCapability = DeviceContext.FindCapability<INowPlayingUpdatesCapability>(AudioComponentType.MusicPlayer);
        _musicPlayerComponentId = DeviceContext.MusicPlayer?.Id ?? "";
        _diracProfiles = Array.Empty<DiracPreset>();
        TrackName = "";
        Artists = "";
        AlbumArtSource = null;
        _loadedAlbumArtUrl = null;
        PositionDisplay = "--:--";
        SetPlaybackState(null, hasReadState: false);
        OnPropertyChanged(nameof(IsDiracAvailable));
        // Presets keep their list because they use the devices saved in their own actions. Other
        // modes are rebuilt and the wizard returns to Mode.
        if (!IsValsaNiaPresetsSelected)
        {
            LoadComparisonItems();
            ResetListeningState();
        }

        if (_playbackPositionCapability is not null)
            StartPositionPolling();
        // Profiles and now-playing are started together. Profiles are awaited before
        // HighlightActivePreset so the list has profile items to mark.
        var loadProfiles = LoadDiracProfilesAsync();
        var updateNowPlaying = UpdateNowPlaying();
        if (_soundControlsVisited)
            await RefreshSoundControlsAsync();
        await loadProfiles;
        await HighlightActivePreset();
        await updateNowPlaying;
        await RefreshPlaybackStateAsync();
    }

    private async Task HighlightActivePreset()
    {
        var capability = _diracCapability;
        // Runs only in Dirac mode when idle. No active profile with Dirac disabled counts as the
        // Dirac Off item. The result is discarded if the mode, busy state or amplifier changed
        // during the reads; otherwise exactly the matching items become current.
        if (!IsDiracProfilesSelected || capability is null || IsRunning || _cleanedUp) return;
        try
        {
            var active = await capability.GetActivePreset();
            string? activeValue = active?.Value;
            if (activeValue is null && !await capability.IsDiracEnabled())
                activeValue = DiracOffValue;
            if (!IsDiracProfilesSelected || IsRunning || _cleanedUp || !ReferenceEquals(capability, _diracCapability)) return;

            foreach (var item in ComparisonItems)
                item.IsCurrent = item.Value == activeValue;
            var current = ComparisonItems.FirstOrDefault(item => item.IsCurrent);
            if (current is not null)
            {
                CurrentPresetName = current.Name;
                StatusText = $"Active profile: {current.Name}. Select at least two profiles, then start comparison.";
            }
        }
        catch
        {
            // The profile remains available for manual activation.
        }
    }

    public void Cleanup()
    {
        if (_cleanedUp) return;
        // Saves before setting _cleanedUp, because SaveComparisonState does nothing after cleanup.
        // Cancelling _lifetime aborts in-flight reads, applies, seeks and downloads that use its
        // token.
        SaveComparisonState();
        _cleanedUp = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
        StopPositionPolling();
        _notificationService.UnregisterListener(this);
        DeviceContext?.Cleanup();
        if (_presetsService is not null)
            _presetsService.PresetsChanged -= OnPresetsChanged;
    }

    /// <summary>
    /// A Preset change from elsewhere resets the Presets comparison to Mode with a fresh list. It
    /// is ignored while busy and in other modes.
    /// </summary>
    private void OnPresetsChanged(object? sender, EventArgs args)
    {
        _dispatcherService.Invoke(() =>
        {
            if (_cleanedUp || IsRunning || !IsValsaNiaPresetsSelected) return;
            ReturnToSetup();
            LoadComparisonItems();
            ResetListeningState();
        });
    }

    private void LoadComparisonItems()
    {
        // Clearing and refilling ComparisonItems raises CollectionChanged, which leads to a save
        // after each change. The flag suppresses those saves so only the finished list is saved
        // below.
        _updatingComparisonItems = true;
        try { RebuildComparisonItems(); }
        finally { _updatingComparisonItems = false; }

        SaveComparisonState();
    }

    private void RebuildComparisonItems()
    {
        // Stores the outgoing list's selections under _loadedMode before the list is cleared.
        RememberComparisonSelections();
        ComparisonItems.Clear();
        IEnumerable<ComparisonItemViewModel> entries;
        if (IsDiracProfilesSelected)
        {
            var values = new List<ComparisonItemViewModel>();
            // Without a Dirac capability the list stays empty, even when Dirac Off is enabled.
            if (_diracCapability is not null)
            {
                if (IncludeDiracOff)
                    values.Add(new ComparisonItemViewModel(
                        new DiracPreset("Dirac Off", DiracOffValue, false),
                        isDiracOff: true));
                // Overrides count profiles only, not the Dirac Off entry. For example, two
                // overrides and three profiles rename the first two profiles and leave the third
                // unchanged.
                int index = 0;
                foreach (var preset in _diracProfiles)
                {
                    var item = new ComparisonItemViewModel(preset, isDiracOff: false);
                    if (index < _profileNameOverrides.Length)
                        item.Name = _profileNameOverrides[index];
                    values.Add(item);
                    index++;
                }
            }

            entries = values;
        }
        else if (IsValsaNiaPresetsSelected)
        {
            // Unless all actions run, only Presets with Sound Controls are listed. A missing
            // presets service gives an empty list.
            var presets = ExecuteAllPresetActions
                ? _presetsService?.GetPresets()
                : _presetsService?.GetPresetsWithSoundControls();
            entries = (presets ?? Array.Empty<Preset>())
                .Select(preset => new ComparisonItemViewModel(preset));
        }
        else
        {
            if (!_soundControlsVisited)
            {
                // The default comparison needs at least two groups. Creating them
                // changes no Sound Control setting.
                _soundControlsVisited = true;
                CreateGroup("Group A");
                CreateGroup("Group B");
                _groupNumber = 2;
            }

            // Groups are the same instances on every rebuild, so their adjustments and selection
            // persist across mode switches.
            entries = _soundControlGroups;
        }

        // Remembered selections are matched by item value; items with no remembered entry keep
        // their own IsSelected.
        _selectionByMode.TryGetValue(SelectedMode, out var remembered);
        foreach (var entry in entries)
        {
            if (remembered?.TryGetValue(entry.Value, out var selected) == true)
                entry.IsSelected = selected;
            ComparisonItems.Add(entry);
        }

        _loadedMode = SelectedMode;
        NotifyItemsChanged();
    }

    private void NotifyItemsChanged()
    {
        OnPropertyChanged(nameof(HasComparisonItems));
        OnPropertyChanged(nameof(HasNoComparisonItems));
        OnPropertyChanged(nameof(EmptyListMessage));
    }

    /// <summary>
    /// By default this also returns the wizard to Mode. All current markers are cleared because no
    /// item is known to be applied.
    /// </summary>
    private void ResetListeningState(bool returnToMode = true)
    {
        if (returnToMode)
            ReturnToSetup();

        foreach (var item in ComparisonItems)
            item.IsCurrent = false;
        CurrentPresetName = "";
        StatusText = IsSoundControlsSelected
            ? "Build your groups, select at least two, then start comparison."
            : "Select at least two options, then start comparison.";
    }

    /// <summary>
    /// Registers the group only in _soundControlGroups; callers decide whether it also enters
    /// ComparisonItems. Remove and duplicate are passed to the group as callbacks.
    /// </summary>
    private SoundControlComparisonGroupViewModel CreateGroup(string name)
    {
        var group = new SoundControlComparisonGroupViewModel(
            name,
            AvailableSoundControls,
            RemoveGroup,
            DuplicateGroup);
        // Editing the applied group clears its current mark, because the edits are not on the
        // devices until it is activated again.
        group.SoundChanged += () =>
        {
            if (!group.IsCurrent)
                return;

            group.IsCurrent = false;
            CurrentPresetName = "";
            StatusText = "Group changes are prepared. Activate the group to hear them.";
        };
        // Renaming the applied group updates the shown current name and status.
        group.PropertyChanged += (_, args) =>
        {
            if (group.IsCurrent && args.PropertyName == nameof(ComparisonItemViewModel.Name))
            {
                CurrentPresetName = group.Name;
                StatusText = $"Applied: {group.Name}";
            }
        };
        _soundControlGroups.Add(group);
        return group;
    }

    public SoundControlComparisonGroupViewModel AddSoundControlGroup()
    {
        // Pre-increment: with _groupNumber at 2, the new group is "Group 3". Outside Sound
        // Controls mode the group is stored but not listed until that mode is loaded.
        var group = CreateGroup($"Group {++_groupNumber}");
        if (IsSoundControlsSelected)
            ComparisonItems.Add(group);

        NotifyItemsChanged();
        return group;
    }

    private void RemoveGroup(SoundControlComparisonGroupViewModel group)
    {
        // Ignored while setup is locked. Removing the applied group resets the listening state and
        // returns to Mode.
        if (!CanEditSetup) return;
        _soundControlGroups.Remove(group);
        ComparisonItems.Remove(group);
        if (group.IsCurrent)
            ResetListeningState();

        NotifyItemsChanged();
    }

    private void DuplicateGroup(SoundControlComparisonGroupViewModel original)
    {
        if (!CanEditSetup) return;
        // The copy gets every adjustment of the original and the original's name followed by "
        // copy".
        var copy = CreateGroup($"{original.Name} copy");
        foreach (var adjustment in original.Adjustments)
            copy.AddControl().CopyTargetFrom(adjustment);

        if (IsSoundControlsSelected)
            ComparisonItems.Add(copy);

        NotifyItemsChanged();
    }

    /// <summary>
    /// Reads Sound Controls themselves, rather than reconstructing only those stored by presets.
    /// Every listener selects from the same real controls and options available on their devices.
    /// </summary>
    public async Task RefreshSoundControlsAsync()
    {
        // Skipped while busy. If a device change became pending during the read, the result is
        // discarded and the finally block applies the change instead.
        if (!CanRunComparison || _cleanedUp)
            return;

        if (_soundControls is null)
        {
            SoundControlsStatus = "Sound Controls are unavailable in this view.";
            return;
        }

        IsLoadingSoundControls = true;
        SoundControlsStatus = "Reading available sound controls…";
        try
        {
            var (availableControls, failures) = await _soundControls.ReadControls(_lifetime.Token);
            if (_cleanedUp || _deviceContextPending) return;

            var adjustments = _soundControlGroups
                .SelectMany(group => group.Adjustments)
                .ToArray();
            // Every adjustment in every group is bracketed by BeginRefresh and EndRefresh while
            // AvailableSoundControls is replaced, and the finally ends the bracket even if the
            // refill throws.
            foreach (var adjustment in adjustments)
                adjustment.BeginRefresh();

            try
            {
                AvailableSoundControls.Clear();
                foreach (var control in availableControls)
                {
                    AvailableSoundControls.Add(control);
                }
            }
            finally
            {
                // Avoid binding controls and their options back to one another while
                // (or after) the collections are replaced by asynchronous capability data.
                foreach (var adjustment in adjustments)
                    adjustment.EndRefresh();
            }

            // Partial read failures are reported first, then an empty result, otherwise the number
            // of controls.
            SoundControlsStatus = failures.Length > 0
                ? $"Some sound controls could not be read: {string.Join("; ", failures)}"
                : availableControls.Length == 0
                    ? "No sound controls are available. Connect an amplifier or music player, then refresh."
                    : $"{availableControls.Length} sound controls available from your selected devices.";
        }
        catch (OperationCanceledException) when (_cleanedUp)
        {
        }
        catch (Exception ex)
        {
            // Cancellation caused by cleanup is caught silently above; any other failure is shown
            // here.
            SoundControlsStatus = $"Could not read sound controls: {ex.Message}";
        }
        finally
        {
            IsLoadingSoundControls = false;
            if (_deviceContextPending && !_cleanedUp)
                await RefreshDeviceContextAsync();
        }
    }

    private async Task CycleAsync(int direction)
    {
        if (!IsComparisonActive || !CanRunComparison) return;
        var selected = ComparisonItems.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = "Select at least one item to compare.";
            return;
        }

        // Cycles through the selected items with wrap-around, and adding Count keeps the index
        // non-negative. With three selected and the third current, +1 gives (2+1+3)%3 = 0; with
        // the first current, -1 gives (0-1+3)%3 = 2. With none current, forward starts at the
        // first item and backward at the last.
        int currentIndex = selected.FindIndex(item => item.IsCurrent);
        int nextIndex = currentIndex < 0
            ? (direction > 0 ? 0 : selected.Count - 1)
            : (currentIndex + direction + selected.Count) % selected.Count;
        await ActivateComparisonItemAsync(selected[nextIndex]);
    }

    /// <summary>
    /// Seeks back to the configured passage in the selected “track player”.
    /// Restart Passage remains available independent of automatic switching.
    /// </summary>
    public async Task RestartPassageAsync()
    {
        if (!CanRunComparison || _cleanedUp || _playbackPositionCapability is null) return;
        IsRunning = true;
        try
        {
            // Uses the device actions when they exist, otherwise seeks through the capability
            // directly. IsRunning blocks other commands until the finally block.
            if (_actions is not null)
                await _actions.Seek(_musicPlayerComponentId, _seekPositionSeconds, _lifetime.Token);
            else
                await _playbackPositionCapability.SeekTo(_seekPositionSeconds);
            if (!_cleanedUp)
                StatusText = "Passage restarted.";
        }
        catch (Exception ex)
        {
            StatusText = $"Could not restart the passage: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
            if (_deviceContextPending && !_cleanedUp)
                await RefreshDeviceContextAsync();
        }
    }

    /// <summary>
    /// Applies one comparison item inside an execution lock. Re-entrancy is ignored so that
    /// rapid clicks, keyboard navigation and generated controls can never overlap.
    /// Returns true only after the requested Dirac setting or Preset has completed.
    /// </summary>
    public async Task<bool> ActivateComparisonItemAsync(ComparisonItemViewModel item)
    {
        // The busy check is the re-entrancy guard. Items no longer in the list are refused.
        if (!CanRunComparison || _cleanedUp || !ComparisonItems.Contains(item)) return false;
        IsRunning = true;
        StatusText = $"Applying {item.Name}…";
        try
        {
            // Groups are recognised by type; otherwise the selected mode decides between Dirac
            // profiles and Presets.
            if (item is SoundControlComparisonGroupViewModel group)
            {
                if (_soundControls is null)
                    throw new InvalidOperationException("Sound Controls are unavailable.");
                await _soundControls.ApplyGroup(group, _lifetime.Token);
            }
            else if (IsDiracProfilesSelected)
            {
                if (_diracCapability is null)
                    throw new InvalidOperationException("No Dirac amplifier is selected.");

                // Compare using the amplifier currently selected in Audio Control.
                // Dirac Off must be the enabled/disabled state, not merely Profile 1.
                if (_actions is not null)
                {
                    if (item.IsDiracOff)
                        await _actions.SetEnabled(_diracCapability.AudioComponentId, false, requireCurrent: true, _lifetime.Token);
                    else
                        await _actions.Select(_diracCapability.AudioComponentId, item.Value, requireCurrent: true, _lifetime.Token);
                }
                else if (item.IsDiracOff)
                    await _diracCapability.DisableDirac();
                else
                    await _diracCapability.SelectPreset(item.Value);
            }
            else
            {
                if (item.UserPreset is null || _presetsService is null)
                    throw new InvalidOperationException("This Preset is no longer available.");
                var result = ExecuteAllPresetActions
                    ? await _presetsService.ExecutePreset(item.UserPreset)
                    : await _presetsService.ExecuteSoundControls(item.UserPreset);
                // Only the first error is reported; throwing routes it to the shared failure
                // handling below.
                if (result.HasErrors)
                    throw new InvalidOperationException(result.Errors[0].Message);
            }

            // If the dialog closed during the apply, the method returns false without marking
            // anything current.
            if (_cleanedUp) return false;
            foreach (var other in ComparisonItems)
                other.IsCurrent = other == item;
            CurrentPresetName = item.Name;
            StatusText = $"Applied: {item.Name}";

            // Each item may leave the shared Music Player at a different position.
            // Restart the configured passage after applying the item so A/B switching
            // always compares the same material.
            var seekCapability = DeviceContext is null
                ? _playbackPositionCapability
                : DeviceContext.FindCapability<IPlaybackPositionControlCapability>(AudioComponentType.MusicPlayer);
            // The seek capability is looked up from the current device selection when one exists.
            // A failed seek still counts as a successful apply; only the status text records it.
            if (RestartPassageOnSwitch && seekCapability is not null)
            {
                try
                {
                    if (_actions is not null)
                        await _actions.Seek(DeviceContext?.MusicPlayer?.Id ?? _musicPlayerComponentId, _seekPositionSeconds, _lifetime.Token);
                    else
                        await seekCapability.SeekTo(_seekPositionSeconds);
                }
                catch (Exception ex)
                {
                    StatusText = $"Applied {item.Name}; could not restart the passage: {ex.Message}";
                }
            }

            return true;
        }
        catch (OperationCanceledException) when (_cleanedUp)
        {
            return false;
        }
        catch (Exception ex)
        {
            // After a failure, no item is marked current because the device state is unknown.
            foreach (var other in ComparisonItems)
                other.IsCurrent = false;
            CurrentPresetName = "";
            StatusText = $"Could not apply {item.Name}: {ex.Message}";
            return false;
        }
        finally
        {
            IsRunning = false;
            if (_deviceContextPending && !_cleanedUp)
                await RefreshDeviceContextAsync();
        }
    }

    private void TryParseSeekPosition(string text)
    {
        // Accepts whole seconds ("90") or minutes:seconds with seconds 0 to 59 ("1:30"); both give
        // 90. "1:75", negative values and text with two or more colons are rejected. Minutes are
        // multiplied as a long so totals above int.MaxValue are refused instead of overflowing.
        // Invalid text leaves _seekPositionSeconds unchanged.
        _isSeekPositionValid = false;
        var parts = text.Split(':');
        if (parts.Length == 1 && int.TryParse(text, out var seconds) && seconds >= 0)
        {
            _seekPositionSeconds = seconds;
            _isSeekPositionValid = true;
        }
        else if (parts.Length == 2
            && int.TryParse(parts[0], out var minutes) && minutes >= 0
            && int.TryParse(parts[1], out var remainder) && remainder is >= 0 and < 60)
        {
            long total = minutes * 60L + remainder;
            if (total <= int.MaxValue)
            {
                _seekPositionSeconds = (int)total;
                _isSeekPositionValid = true;
            }
        }

        NotifySetupState();
    }

    /// <summary>
    /// Shared by all instances, with a 10-second timeout for album art downloads.
    /// </summary>
    private static readonly HttpClient AlbumArtClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    private async Task UpdateNowPlaying()
    {
        // A failed read marks playback state as unknown, unless the player changed in the
        // meantime.
        var capability = _nowPlayingCapability;
        if (capability is null) return;
        try
        {
            var track = await capability.GetWhatsNowPlaying();
            if (_cleanedUp || !ReferenceEquals(capability, _nowPlayingCapability)) return;
            UpdateNowPlayingDisplay(track);
        }
        catch
        {
            if (!_cleanedUp && ReferenceEquals(capability, _nowPlayingCapability))
                SetPlaybackState(null);
        }
    }

    private void UpdateNowPlayingDisplay(CurrentTrackInfo? track)
    {
        // A URL that differs from the last requested one starts a download and keeps the current
        // image until it arrives. Otherwise embedded bytes are shown. With neither, the image is
        // cleared only when there is no URL, so an unchanged URL keeps the image already loaded.
        SetPlaybackState(track?.IsPlaying);
        if (track is null)
        {
            TrackName = string.Empty;
            Artists = string.Empty;
            AlbumArtSource = null;
            _loadedAlbumArtUrl = null;
            return;
        }

        TrackName = track.TrackName;
        Artists = track.Artists;

        if (!string.IsNullOrEmpty(track.AlbumArtUrl) && _loadedAlbumArtUrl != track.AlbumArtUrl)
        {
            var url = track.AlbumArtUrl;
            _loadedAlbumArtUrl = url;
            _ = LoadAlbumArtFromUrlAsync(url);
            return;
        }

        if (track.AlbumArtData is not null)
        {
            AlbumArtSource = new ImageData(Convert.ToBase64String(track.AlbumArtData));
            _loadedAlbumArtUrl = null;
            return;
        }

        if (string.IsNullOrEmpty(track.AlbumArtUrl))
        {
            AlbumArtSource = null;
            _loadedAlbumArtUrl = null;
        }
    }

    private async Task LoadAlbumArtFromUrlAsync(string albumArtUrl)
    {
        try
        {
            var bytes = await AlbumArtClient.GetByteArrayAsync(albumArtUrl, _lifetime.Token);
            await _dispatcherService.InvokeAsync(() =>
            {
                // The image is set only if this URL is still the latest requested, so a slow
                // earlier download cannot replace newer art. Failures leave the image as it was.
                if (!_cleanedUp && _loadedAlbumArtUrl == albumArtUrl)
                    AlbumArtSource = new ImageData(Convert.ToBase64String(bytes));
            });
        }
        catch (Exception)
        {
            // Album art is best-effort; compare controls remain usable without an image.
        }
    }

    /// <summary>
    /// Without a device context, any player capability or a non-empty player id counts as a
    /// selected player.
    /// </summary>
    public bool HasSelectedMusicPlayer => DeviceContext is null
        ? _playbackPositionCapability is not null || _nowPlayingCapability is not null || _musicPlayerComponentId.Length > 0
        : DeviceContext.MusicPlayer is not null;

    /// <summary>
    /// Counts as connected when no player object is known.
    /// </summary>
    private bool IsMusicPlayerConnected => DeviceContext?.MusicPlayer is null
        || DeviceContext.MusicPlayer.Status == AudioComponentStatus.Connected;

    /// <summary>
    /// A music player is selected and connected, but its playback state has not been read yet.
    /// </summary>
    public bool IsCheckingPlayback => HasSelectedMusicPlayer && IsMusicPlayerConnected && !_hasReadPlaybackState;

    /// <summary>
    /// True when no selected player, disconnected player, or inactive playback prevents comparing an actively playing passage.
    /// </summary>
    public bool HasPlaybackNotice => !HasSelectedMusicPlayer
        || !IsMusicPlayerConnected
        || _isPlaybackActive != true;

    /// <summary>
    /// True when no playback notice replaces the album artwork and playback controls.
    /// </summary>
    public bool ShowPlaybackArtwork => !HasPlaybackNotice;

    /// <summary>
    /// True when Audio Control can show player selection and activity.
    /// </summary>
    public bool CanOpenAudioControl => DeviceContext is not null;

    public string NowPlayingHeading => HasPlaybackNotice ? "Playback" : "Now playing";

    public string CurrentSoundLabel => HasPlaybackNotice ? "APPLIED" : "LISTENING";

    public string PlaybackStatusTitle
    {
        get
        {
            // Checked in order, so a missing or disconnected player is reported before any
            // playback state.
            if (!HasSelectedMusicPlayer) return "No Music Player selected";
            if (!IsMusicPlayerConnected) return "Music Player is not connected";
            if (IsCheckingPlayback) return "Checking playback…";
            if (_isPlaybackActive is false) return "Playback is paused or stopped";
            return _isPlaybackActive is null ? "Playback status unavailable" : "Playback is active";
        }
    }

    public string PlaybackGuidance
    {
        get
        {
            if (!HasSelectedMusicPlayer)
                return "Open Audio Control and select the Music Player that plays through your amplifier. Start a track, then return here.";
            if (!IsMusicPlayerConnected)
                return $"Connect {SelectedMusicPlayerName} in Audio Control, then start or resume a track.";
            if (IsCheckingPlayback)
                return $"Reading playback on {SelectedMusicPlayerName}.";
            if (_isPlaybackActive is false)
                return $"Start or resume a track on {SelectedMusicPlayerName} in Audio Control or the player's app. If music is playing on another device, select that device as Music Player in Audio Control.";
            if (_isPlaybackActive is null)
                return $"HiFi Control cannot confirm playback on {SelectedMusicPlayerName}. Check the selected Music Player in Audio Control and start a track in the player's app.";
            return "";
        }
    }

    private bool? _isPlaybackActive;
    private bool _hasReadPlaybackState;

    private void SetPlaybackState(bool? isPlaying, bool hasReadState = true)
    {
        // Passing hasReadState false puts a connected player into the checking state. Every
        // playback-dependent property, including WizardFeedback, is raised.
        _isPlaybackActive = isPlaying;
        _hasReadPlaybackState = hasReadState;
        OnPropertyChanged(nameof(SelectedMusicPlayerName));
        OnPropertyChanged(nameof(HasSelectedMusicPlayer));
        OnPropertyChanged(nameof(IsCheckingPlayback));
        OnPropertyChanged(nameof(HasPlaybackNotice));
        OnPropertyChanged(nameof(ShowPlaybackArtwork));
        OnPropertyChanged(nameof(NowPlayingHeading));
        OnPropertyChanged(nameof(CurrentSoundLabel));
        OnPropertyChanged(nameof(PlaybackStatusTitle));
        OnPropertyChanged(nameof(PlaybackGuidance));
        OnPropertyChanged(nameof(WizardFeedback));
    }

    private async Task RefreshPlaybackStateAsync(CancellationToken token = default)
    {
        if (_cleanedUp || token.IsCancellationRequested) return;
        // Without a position capability, the current state is kept but marked as read. A failed
        // read is applied as unknown (null), and only if neither the capability nor the music
        // player changed during the call.
        var capability = _playbackPositionCapability;
        var player = DeviceContext?.MusicPlayer;
        if (capability is null)
        {
            SetPlaybackState(_isPlaybackActive);
            return;
        }

        bool? isPlaying = null;
        try
        {
            isPlaying = await capability.IsPlaying();
        }
        catch { }

        if (_cleanedUp || token.IsCancellationRequested) return;
        _dispatcherService.Invoke(() =>
        {
            if (_cleanedUp || token.IsCancellationRequested
                || !ReferenceEquals(capability, _playbackPositionCapability)
                || !ReferenceEquals(player, DeviceContext?.MusicPlayer))
                return;
            SetPlaybackState(isPlaying);
        });
    }

    private async Task PollPositionAsync(CancellationToken ct)
    {
        // Reads the position every 500 ms; for example, 125 seconds shows "2:05". Playback state
        // is refreshed on the first pass (MinValue) and then about every two seconds. Errors other
        // than cancellation are ignored and the loop continues; cancellation ends it.
        DateTime nextStateRefresh = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
                if (DateTime.UtcNow >= nextStateRefresh)
                {
                    await RefreshPlaybackStateAsync(ct);
                    nextStateRefresh = DateTime.UtcNow.AddSeconds(2);
                }

                var capability = _playbackPositionCapability;
                if (capability is null)
                    continue;
                var seconds = await capability.GetPosition();
                var positionDisplay = seconds.HasValue ? $"{seconds.Value / 60}:{seconds.Value % 60:D2}" : "--:--";
                ct.ThrowIfCancellationRequested();
                _dispatcherService.Invoke(() =>
                {
                    if (ct.IsCancellationRequested || !ReferenceEquals(capability, _playbackPositionCapability)) return;
                    PositionDisplay = positionDisplay;
                });
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    public Task HandleNotification(NowPlayingChangedNotification notification)
    {
        return _dispatcherService.InvokeAsync(() =>
        {
            // Only the currently selected music player's updates are shown.
            if (!_cleanedUp && notification.AudioComponentId == _musicPlayerComponentId)
                UpdateNowPlayingDisplay(notification.CurrentTrackInfo);
        });
    }

    public Task HandleNotification(DiracActivePresetChangedNotification notification)
    {
        // Ignored while an item is being applied, so the activation sets the current item itself.
        // If no item matches the reported profile, the profile's own name is shown and no item is
        // marked current.
        if (!IsDiracProfilesSelected || IsRunning || _cleanedUp || notification.AudioComponentId != _diracCapability?.AudioComponentId)
            return Task.CompletedTask;

        _dispatcherService.Invoke(() =>
        {
            var active = ComparisonItems.FirstOrDefault(item => item.Value == notification.ActivePreset.Value);
            CurrentPresetName = active?.Name ?? notification.ActivePreset.Name;
            foreach (var item in ComparisonItems)
                item.IsCurrent = ReferenceEquals(item, active);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Device selection changes are handled on the dispatcher; RefreshDeviceContextAsync decides
    /// whether anything actually changed.
    /// </summary>
    public Task HandleNotification(ActiveComponentChangedNotification notification)
        => _dispatcherService.InvokeAsync(RefreshDeviceContextAsync);

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        if (DeviceContext is null) return Task.CompletedTask;
        return _dispatcherService.InvokeAsync(async () =>
        {
            if (_cleanedUp) return;
            // A music player status change resets playback to unread, and playback is read again
            // once the player is connected. In Sound Controls mode, a status change of the
            // amplifier or player also reads the controls again.
            if (ReferenceEquals(notification.AudioComponent, DeviceContext.MusicPlayer))
            {
                SetPlaybackState(null, hasReadState: false);
                if (notification.NewStatus == AudioComponentStatus.Connected)
                    await RefreshPlaybackStateAsync();
            }
            if (IsSoundControlsSelected
                && (ReferenceEquals(notification.AudioComponent, DeviceContext.Amplifier) || ReferenceEquals(notification.AudioComponent, DeviceContext.MusicPlayer)))
            {
                await RefreshSoundControlsAsync();
            }
        });
    }

    public string SelectedMusicPlayerName => DeviceContext?.MusicPlayerName ?? "the selected Music Player";

    private void Close()
    {
        // Cleanup runs before RequestClose so state is saved and background work stopped first.
        Cleanup();
        RequestClose?.Invoke();
    }

    private void StartPositionPolling()
    {
        // Stops any running loop first, so at most one polling loop runs.
        StopPositionPolling();
        _positionPollCts = new CancellationTokenSource();
        _ = PollPositionAsync(_positionPollCts.Token);
    }

    private void StopPositionPolling()
    {
        _positionPollCts?.Cancel();
        _positionPollCts?.Dispose();
        _positionPollCts = null;
    }
}
