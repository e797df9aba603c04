/*
 * Drives a card control that lists the Dirac presets of the attached audio component, sends the
 * user's pick through a rotary selector, toggles Dirac on or off, and opens a compare mode. Attach
 * resolves the Dirac capability and, when the component is operating, LoadPresets checks
 * accessibility, fetches presets and the enabled state, builds item view models, registers one
 * command per preset and starts monitoring. Detach and any non-operating status undo this on the
 * dispatcher. Two counters discard stale async work: _presetLoadVersion for loads, and
 * _presetSelectionVersion, together with a one-slot semaphore, for preset selections.
 * Active-preset notifications update the list unless a user selection is pending.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Controls.Commands;
using ValsaNia.Controls.General;
using ValsaNia.DiracPlugin.Features.Dirac.Notifications;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;
/// <summary>
/// Control that displays Dirac Live presets as a rotating step selector with center button.
/// </summary>
public class DiracPresetSelectionControlViewModel : ControlCardControlViewModelBase,
    INotificationListner<HotkeyConfigurationChanged>,
    INotificationListner<DiracActivePresetChangedNotification>
{
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly ICommandRegistry _commandRegistry;
    private readonly INotificationService _notificationService;
    private readonly IBindableCommandService _bindableCommandService;
    private readonly Func<string, string, ValsaNia.Contracts.Features.Commands.ICommand> _commandFactory;
    private readonly IControlledAudioComponentResolver _controlledAudioComponentResolver;
    private readonly IDevelopmentTools _developmentTools;
    private readonly ISecondaryModeActivationService _secondaryModeActivationService;
    /// <summary>
    /// Serializes calls to SelectPreset so at most one is in progress at a time, with an initial
    /// and maximum count of 1.
    /// </summary>
    private readonly SemaphoreSlim _presetSelectionGate = new(1, 1);
    /// <summary>
    /// The white logo is the inverted black bitmap, falling back to the black one when inversion
    /// returns null.
    /// </summary>
    private readonly BitmapImage? _diracLogoBlack;
    private readonly ImageSource? _diracLogoWhite;
    private ImageSource? _diracLogoSource;

    public ImageSource? DiracLogoSource
    {
        get => _diracLogoSource;
        private set => SetField(ref _diracLogoSource, value);
    }

    /// <summary>
    /// Set on Attach and nulled on Detach. Async methods capture it and compare by reference to
    /// detect that it was replaced while they awaited.
    /// </summary>
    private IDiracPresetSelectionCapability? _diracCapability;
    /// <summary>
    /// True only inside SetSelectedPresetSilently, so the SelectedPreset setter skips
    /// OnSelectPreset for programmatic changes.
    /// </summary>
    private bool _isUpdatingSelection;
    /// <summary>
    /// Becomes true only when a load finds Dirac accessible. While it is false, UpdateVisibility
    /// keeps the control collapsed.
    /// </summary>
    private bool _isDiracAccessible;
    /// <summary>
    /// Incremented for each user selection and by ResetPendingPresetSelection. A selection whose
    /// captured version no longer matches drops its results.
    /// </summary>
    private long _presetSelectionVersion;
    /// <summary>
    /// Value of the selection in flight. While it is non-null, active-preset notifications are
    /// ignored so they don't overwrite the optimistic choice.
    /// </summary>
    private string? _pendingPresetValue;
    /// <summary>
    /// Bumped by Attach, Detach, non-operating status changes and each LoadPresets call. A load
    /// stops applying results once this differs from the value it captured.
    /// </summary>
    private long _presetLoadVersion;

    /// <summary>
    /// Available Dirac presets.
    /// </summary>
    public ObservableCollection<DiracPresetItemViewModel> Presets { get; } = [];

    /// <summary>
    /// The options given to the rotary selector.
    /// </summary>
    public IReadOnlyList<RotaryChoiceOption> PresetOptions =>
        Presets.Select(preset => new RotaryChoiceOption(preset.Value, preset.Name)).ToArray();

    /// <summary>
    /// The selected presets value for rotary selector.
    /// </summary>
    public string? SelectedPresetId
    {
        get => SelectedPreset?.Value;
        set
        {
            // A value that matches no preset (such as null) or more than one preset leaves the
            // selection unchanged.
            var matchingPresets = Presets.Where(preset => preset.Value == value).ToArray();
            if (matchingPresets.Length == 1)
            {
                // This will call OnSelectPreset().
                SelectedPreset = matchingPresets[0];
            }
        }
    }

    /// <summary>
    /// The currently selected preset.
    /// </summary>
    public DiracPresetItemViewModel? SelectedPreset
    {
        get => field;
        set
        {
            // SetField returns false for an unchanged value, so reselecting the current preset
            // sends nothing to the amplifier.
            if (!SetField(ref field, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedPresetId));

            // Only user-driven changes send the selection to the amplifier. Silent changes and
            // clearing to null don't.
            if (!_isUpdatingSelection && value != null)
            {
                OnSelectPreset(value);
            }
        }
    }

    /// <summary>
    /// Used for every selection change that mirrors amplifier state rather than user input: loads,
    /// notifications, rollbacks and clearing.
    /// </summary>
    private void SetSelectedPresetSilently(DiracPresetItemViewModel? value)
    {
        _isUpdatingSelection = true;
        SelectedPreset = value;
        _isUpdatingSelection = false;
    }
    
    /// <summary>
    /// Visibility of the loading indicator (between parent visibility and presets visibility).
    /// </summary>
    public Visibility IsLoadingVisibility
    {
        get => field;
        set => SetField(ref field, value);
    } = Visibility.Collapsed;
    
    /// <summary>
    /// Visibility of the "no presets" warning (between parent visibility and presets visibility).
    /// </summary>
    public Visibility NoPresetsVisibility
    {
        get => field;
        set => SetField(ref field, value);
    } = Visibility.Collapsed;

    /// <summary>
    /// Gets or sets whether Dirac Live is globally enabled on the amplifier.
    /// </summary>
    public bool IsDiracEnabled
    {
        get;
        set => SetField(ref field, value);
    }

    /// <summary>
    /// Command to select a preset (bound to rotary value selector).
    /// </summary>
    public System.Windows.Input.ICommand SelectPresetCommand { get; }

    /// <summary>
    /// Command to open the Dirac Live compare tool.
    /// </summary>
    public System.Windows.Input.ICommand OpenCompareToolCommand { get; }

    /// <summary>
    /// Command to toggle Dirac enabled/disabled (bound to center button).
    /// </summary>
    public System.Windows.Input.ICommand ToggleDiracEnabledCommand { get; }

    /// <summary>
    /// Command to open the Dirac presets guide in the external browser.
    /// </summary>
    public System.Windows.Input.ICommand OpenPresetsGuideCommand { get; }

    /// <summary>
    /// The base receives Operating as its only status; this class also checks for Operating itself
    /// before loading presets.
    /// </summary>
    public DiracPresetSelectionControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider,
        ICommandRegistry commandRegistry,
        IBindableCommandService bindableCommandService,
        Func<string, string, ValsaNia.Contracts.Features.Commands.ICommand> commandFactory,
        IControlledAudioComponentResolver controlledAudioComponentResolver,
        bool isDarkTheme,
        Action<Action<bool>> onThemeChanged,
        IDevelopmentTools developmentTools,
        IExternalUrlService externalUrlService,
        ISecondaryModeActivationService secondaryModeActivationService)
        : base(notificationService, dispatcherService, [AudioComponentStatus.Operating])
    {
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;
        _commandRegistry = commandRegistry;
        _notificationService = notificationService;
        _bindableCommandService = bindableCommandService;
        _commandFactory = commandFactory;
        _controlledAudioComponentResolver = controlledAudioComponentResolver;
        _developmentTools = developmentTools;
        _secondaryModeActivationService = secondaryModeActivationService;
        // PresetOptions is computed from Presets, so every collection change raises its change
        // notification for the rotary selector.
        Presets.CollectionChanged += (_, _) => OnPropertyChanged(nameof(PresetOptions));
        _diracLogoBlack = new BitmapImage(new Uri("pack://application:,,,/ValsaNia.DiracPlugin;component/Resources/dirac-logo-black.png"));
        _diracLogoWhite = ImageHelper.CreateInvertedImage(_diracLogoBlack) ?? _diracLogoBlack;
        UpdateLogoForTheme(isDarkTheme);
        // The registered callback marshals each theme change onto the dispatcher before swapping
        // the logo.
        onThemeChanged(dark => _dispatcherService.Invoke(() => UpdateLogoForTheme(dark)));
        // The rotary selector passes the item as the parameter. CanSelectPreset requires an item
        // and an attached capability.
        SelectPresetCommand = new RelayCommand(OnSelectPreset, CanSelectPreset);
        OpenCompareToolCommand = new RelayCommand(_ => OpenCompareTool(), _ => _diracCapability != null && Presets.Count > 0);
        // Disabled while a toggle is in flight, as well as when no capability is attached.
        ToggleDiracEnabledCommand = new RelayCommand(_ => OnToggleDiracEnabled(), _ => _diracCapability != null && !_isTogglingDirac);
        OpenPresetsGuideCommand = new RelayCommand(_ => externalUrlService.OpenUrl("https://audio-vendor.example/blog/introduction-to-presets#auto-select-dirac-profile-based-on-amplifier-input-source", "dirac_presets_guide"), null);
    }

    private void UpdateLogoForTheme(bool isDarkTheme)
    {
        DiracLogoSource = isDarkTheme ? _diracLogoWhite : _diracLogoBlack;
    }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        // Bumped first so a load still running for a previous component discards its results.
        Interlocked.Increment(ref _presetLoadVersion);
        // Find Dirac capability from the audio component
        _diracCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IDiracPresetSelectionCapability>();
        // Accessibility is unknown until LoadPresets checks it, so the control stays collapsed
        // until then.
        _isDiracAccessible = false;
        
        await base.Attach(audioComponent);
        
        // Register for notifications
        _notificationService.RegisterListener(this, false);
        
        // Load initial state
        if (audioComponent.Status == AudioComponentStatus.Operating)
        {
            // Loads only if the component is already operating; otherwise a later status change to
            // Operating triggers the load.
            await LoadPresets();
        }
    }

    public override async Task Detach()
    {
        // Invalidates in-flight loads and selections before any state is torn down.
        Interlocked.Increment(ref _presetLoadVersion);
        ResetPendingPresetSelection();
        _diracCapability?.StopMonitoring();
        
        _notificationService.UnregisterListener(this);
        // Must run before Presets.Clear below, because it finds the commands through the current
        // items' CommandIds.
        UnregisterDynamicCommands();

        await base.Detach();
        
        // Nulled after base.Detach. Pending callbacks then fail their reference comparison with
        // the captured capability.
        _diracCapability = null;
        _isDiracAccessible = false;
        
        await _dispatcherService.InvokeAsync(() =>
        {
            Presets.Clear();
            SetSelectedPresetSilently(null);
            IsLoadingVisibility = Visibility.Collapsed;
            NoPresetsVisibility = Visibility.Collapsed;
            UpdateVisibility();
        });
    }

    protected override async Task OnAudioComponentStatusChangedNotification(
        ValsaNia.Contracts.Features.AudioComponents.Notifications.AudioComponentStatusChangedNotification notification)
    {
        // Operating triggers a full reload. Any other status tears down like Detach but keeps the
        // capability and listener registration, so a later return to Operating can reload.
        await base.OnAudioComponentStatusChangedNotification(notification);

        if (notification.NewStatus == AudioComponentStatus.Operating)
        {
            await LoadPresets();
        }
        else
        {
            Interlocked.Increment(ref _presetLoadVersion);
            ResetPendingPresetSelection();
            _diracCapability?.StopMonitoring();
            UnregisterDynamicCommands();
            _isDiracAccessible = false;

            await _dispatcherService.InvokeAsync(() =>
            {
                Presets.Clear();
                SetSelectedPresetSilently(null);
                NoPresetsVisibility = Visibility.Collapsed;
                IsLoadingVisibility = Visibility.Collapsed;
            });

            // Collapses the control, because _isDiracAccessible was cleared above.
            UpdateVisibility();
        }
    }

    protected override void UpdateVisibility()
    {
        // Hide the control if Dirac capability is not available
        if (_diracCapability == null || !_isDiracAccessible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        base.UpdateVisibility();
    }

    private async Task LoadPresets()
    {
        // Captured so StillCurrent can detect a Detach, a re-Attach or a status change during the
        // awaits.
        var capability = _diracCapability;

        if (capability == null)
        {
            return;
        }

        var component = AttachedAudioComponent;

        if (component == null || component.Status != AudioComponentStatus.Operating)
        {
            return;
        }

        // A fresh version supersedes any earlier load. For example, if status becomes Operating
        // twice, the first load's version 5 no longer equals 6, and each of its later blocks
        // returns early.
        var version = Interlocked.Increment(ref _presetLoadVersion);

        // Checked after every await and before every state change, since any of the four
        // conditions can change while the load is suspended.
        bool StillCurrent()
        {
            return version == Interlocked.Read(ref _presetLoadVersion) &&
                ReferenceEquals(capability, _diracCapability) &&
                ReferenceEquals(component, AttachedAudioComponent) &&
                component.Status == AudioComponentStatus.Operating;
        }

        await _dispatcherService.InvokeAsync(() =>
        {
            if (!StillCurrent())
            {
                return;
            }

            // Drops the old list and its commands before fetching. UnregisterDynamicCommands must
            // precede Presets.Clear because it reads the old items.
            ResetPendingPresetSelection();
            IsLoadingVisibility = Visibility.Visible;
            NoPresetsVisibility = Visibility.Collapsed;
            UnregisterDynamicCommands();
            Presets.Clear();
            SetSelectedPresetSilently(null);
        });

        try
        {
            if (!StillCurrent())
            {
                return;
            }

            // Check if Dirac is accessible (prerequisites installed)
            var isDiracAccessible = await capability.IsDiracAccessible();

            if (!StillCurrent())
            {
                return;
            }

            // Missing prerequisites collapse the control without showing the no-presets warning.
            // The finally block still hides the loader and starts monitoring.
            if (!isDiracAccessible)
            {
                await _dispatcherService.InvokeAsync(() =>
                {
                    if (!StillCurrent())
                    {
                        return;
                    }

                    _isDiracAccessible = false;
                    UpdateVisibility();
                });
                return;
            }

            var presets = await capability.GetPresets();

            if (!StillCurrent())
            {
                return;
            }

            // Read before the dispatcher block so that the flag, commands and list are applied
            // together in one dispatcher call.
            var isDiracEnabled = await capability.IsDiracEnabled();

            await _dispatcherService.InvokeAsync(() =>
            {
                if (!StillCurrent())
                {
                    return;
                }

                _isDiracAccessible = true;
                IsDiracEnabled = isDiracEnabled;
                Presets.Clear();
                // Registers one command per fetched preset. UnregisterDynamicCommands later looks
                // them up by each item's CommandId.
                RegisterDynamicCommands(presets);
                foreach (var preset in presets)
                {
                    var presetViewModel = new DiracPresetItemViewModel(preset);
                    Presets.Add(presetViewModel);

                    // If several presets report active, the last one becomes the selection. If
                    // none does, the selection stays null from the earlier clear.
                    if (preset.IsActive)
                    {
                        SetSelectedPresetSilently(presetViewModel);
                    }
                }
                // An empty preset list shows the warning; a non-empty one hides it.
                NoPresetsVisibility = Presets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateHotkeyDisplayStrings();
                UpdateVisibility();
            });
        }
        catch
        {
            // Any exception from the capability calls hides the control and sets the no-presets
            // warning.
            await _dispatcherService.InvokeAsync(() =>
            {
                if (!StillCurrent())
                {
                    return;
                }

                _isDiracAccessible = false;
                UpdateVisibility();
                NoPresetsVisibility = Visibility.Visible;
            });
        }
        finally
        {
            // Runs after success, the inaccessible path and failure alike. Monitoring starts only
            // if this load is still current, so a superseded load never starts it.
            await _dispatcherService.InvokeAsync(() =>
            {
                if (!StillCurrent())
                {
                    return;
                }

                IsLoadingVisibility = Visibility.Collapsed;
                capability.StartMonitoring();
            });
        }
    }

    private void RegisterDynamicCommands(IReadOnlyCollection<DiracPreset> presets)
    {
        foreach (var preset in presets)
        {
            var command = _commandFactory(preset.Value, preset.Name);
            _commandRegistry.Register(command);
        }
    }

    private void UnregisterDynamicCommands()
    {
        // Each preset is cleaned up in its own try, so one failing lookup or unregister doesn't
        // stop the rest.
        foreach (var preset in Presets)
        {
            try
            {
                // Find the command in the registry and unregister it
                var command = _commandRegistry.FindCommand(preset.CommandId);
                if (command != null)
                {
                    _commandRegistry.Unregister(command);
                }
            }
            catch
            {
                // Ignore errors during cleanup
            }
        }
    }

    private void UpdateHotkeyDisplayStrings()
    {
        foreach (var preset in Presets)
        {
            preset.HotkeyDisplayString = _bindableCommandService.GetHotkeyDisplayString(preset.CommandId);
        }
    }

    public Task HandleNotification(HotkeyConfigurationChanged notification)
    {
        // Runs synchronously on the dispatcher and refreshes every preset's hotkey label.
        _dispatcherService.Invoke(UpdateHotkeyDisplayStrings);
        return Task.CompletedTask;
    }

    public Task HandleNotification(DiracActivePresetChangedNotification notification)
    {
        // Notifications for other audio components are ignored.
        if (notification.AudioComponentId != AttachedAudioComponent?.Id)
        {
            return Task.CompletedTask;
        }

        _dispatcherService.Invoke(() =>
        {
            // A pending user selection takes precedence; its completion or rollback sets the final
            // state.
            if (_pendingPresetValue != null)
            {
                return;
            }

            foreach (var preset in Presets)
            {
                preset.IsActive = preset.Value == notification.ActivePreset.Value;
            }

            var selected = Presets.FirstOrDefault(p => p.Value == notification.ActivePreset.Value);
            // Applied silently so a notification never echoes back as a new SelectPreset call. An
            // unknown value clears the selection.
            SetSelectedPresetSilently(selected);
            // The value "0" is treated as Dirac disabled, and any other value as enabled.
            IsDiracEnabled = notification.ActivePreset.Value != "0";
        });

        return Task.CompletedTask;
    }

    private bool CanSelectPreset(object? parameter) => parameter is DiracPresetItemViewModel && _diracCapability != null;

    private async void OnSelectPreset(object? parameter)
    {
        if (parameter is not DiracPresetItemViewModel preset ||
            _diracCapability is not { } capability)
        {
            return;
        }

        // Incremented before waiting on the gate, so only the latest of several queued picks
        // passes the version check. For example, picks A and B get versions 1 and 2; if A is still
        // waiting when B bumps the counter to 2, A returns without calling SelectPreset.
        var version = ++_presetSelectionVersion;
        // Remembered before sending so that a failure can roll back to it.
        var previousPreset = Presets.FirstOrDefault(p => p.IsActive);
        // Set before waiting on the gate, so notifications are suppressed from the moment of the
        // click.
        _pendingPresetValue = preset.Value;

        await _presetSelectionGate.WaitAsync();
        try
        {
            if (version != _presetSelectionVersion ||
                !ReferenceEquals(capability, _diracCapability))
            {
                return;
            }

            await capability.SelectPreset(preset.Value);
            await _dispatcherService.InvokeAsync(() =>
            {
                if (version != _presetSelectionVersion ||
                    !ReferenceEquals(capability, _diracCapability))
                {
                    return;
                }

                foreach (var p in Presets)
                {
                    p.IsActive = p.Value == preset.Value;
                }
                IsDiracEnabled = preset.Value != "0";
            });
        }
        catch
        {
            // A superseded or detached selection skips the rollback.
            if (version != _presetSelectionVersion ||
                !ReferenceEquals(capability, _diracCapability))
            {
                return;
            }

            // The rollback target is the amplifier's reported active preset if it can be read,
            // otherwise the previously active item, and null if neither exists.
            var activeValue = previousPreset?.Value;

            try
            {
                var activePreset = await capability.GetActivePreset();
                activeValue = activePreset?.Value ?? activeValue;
            }
            catch
            {
                // Keep a restored optimistic state if Dirac cannot be queried.
            }

            await _dispatcherService.InvokeAsync(() =>
            {
                if (version != _presetSelectionVersion ||
                    !ReferenceEquals(capability, _diracCapability))
                {
                    return;
                }

                // A null activeValue clears the selection, marks every item inactive and leaves
                // IsDiracEnabled unchanged.
                SetSelectedPresetSilently(Presets.FirstOrDefault(p => p.Value == activeValue));
                foreach (var p in Presets)
                {
                    p.IsActive = p.Value == activeValue;
                }
                if (activeValue != null)
                {
                    IsDiracEnabled = activeValue != "0";
                }
            });
        }
        finally
        {
            // Only the latest selection clears the pending marker. An earlier one finishing must
            // not re-enable notifications while a newer pick is still waiting.
            if (version == _presetSelectionVersion)
            {
                _pendingPresetValue = null;
            }
            // Released in finally so early returns and exceptions never block later selections.
            _presetSelectionGate.Release();
        }
    }

    private void ResetPendingPresetSelection()
    {
        // Invalidates any in-flight selection and lets notifications apply again.
        _presetSelectionVersion++;
        _pendingPresetValue = null;
    }

    /// <summary>
    /// Prevents overlapping toggles and also gates ToggleDiracEnabledCommand.
    /// </summary>
    private bool _isTogglingDirac;

    private async void OnToggleDiracEnabled()
    {
        if (_diracCapability == null || _isTogglingDirac)
        {
            return;
        }

        _isTogglingDirac = true;
        try
        {
            // The direction comes from the displayed IsDiracEnabled. This method doesn't change
            // the property; notification handling and reloads set it.
            if (IsDiracEnabled)
            {
                await _diracCapability.DisableDirac();
            }
            else
            {
                await _diracCapability.EnableDirac();
            }
        }
        catch
        {
            // Revert will come via notification from the audio component
        }
        finally
        {
            _isTogglingDirac = false;
        }
    }

    private async void OpenCompareTool()
    {
        if (_diracCapability == null) return;

        IReadOnlyCollection<DiracPreset> profiles;
        try
        {
            // Fetches presets fresh rather than using the Presets list. A failure silently aborts
            // opening the compare mode.
            profiles = await _diracCapability.GetPresets();
        }
        catch
        {
            return;
        }

        // The music player is optional. Without one, both playback capabilities stay null and the
        // component id stays empty.
        var musicPlayer = _controlledAudioComponentResolver.FindControlledAudioComponent(AudioComponentType.Music);
        IPlaybackPositionControlCapability? positionCapability = null;
        INowPlayingUpdatesCapability? nowPlayingCapability = null;
        var musicPlayerComponentId = string.Empty;

        if (musicPlayer != null)
        {
            var caps = _capabilitiesProvider.GetCapabilitiesFor(musicPlayer);
            positionCapability = caps.FindCapability<IPlaybackPositionControlCapability>();
            nowPlayingCapability = caps.FindCapability<INowPlayingUpdatesCapability>();
            musicPlayerComponentId = musicPlayer.Id;
        }

        var activationPayload = new DiracCompareActivationPayload
        {
            DiracCapability = _diracCapability,
            PlaybackPositionCapability = positionCapability,
            NowPlayingCapability = nowPlayingCapability,
            MusicPlayerComponentId = musicPlayerComponentId,
            DiracProfiles = profiles,
            NotificationService = _notificationService,
            DispatcherService = _dispatcherService,
            DevelopmentTools = _developmentTools
        };
        // Hands the assembled payload to the secondary mode registered under this key.
        _secondaryModeActivationService.Activate("dirac-compare", activationPayload);
    }
}
