/*
 * Drives a control-card panel that lists the Dirac presets of one attached audio component, lets
 * the user pick a preset or toggle Dirac on and off, and opens a compare mode. Attach resolves the
 * Dirac capability and registers for notifications; LoadPresets then asks whether Dirac is
 * accessible, fetches presets and the enabled state, mirrors them into Presets on the dispatcher,
 * registers one command per preset and starts monitoring. Two counters guard against stale async
 * work: _presetLoadVersion invalidates older loads, while _presetSelectionVersion together with a
 * one-slot semaphore serializes preset selections so only the newest one updates the UI.
 * Device-side preset changes arrive as notifications and are ignored while a user selection is
 * pending. Detach or a disconnect clears the list, stops monitoring and unregisters the per-preset
 * commands.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Presentation.General;
using System.Collections.ObjectModel;
using ValsaNia.DiracPlugin.Features.Dirac.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

/// <summary>
/// Listens for status changes, hotkey configuration changes and active-preset changes; the listener
/// is registered in Attach and unregistered in Detach.
/// </summary>
public class DiracPresetSelectionModel : DiracViewModel,
    IControlCardControlViewModel,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<HotkeyConfigurationChanged>,
    INotificationListner<DiracActivePresetChangedNotification>
{
    /// <summary>
    /// May be null; OnSelectPreset and OnToggleDiracEnabled fall back to calling the capability
    /// directly when it is.
    /// </summary>
    private readonly DiracDeviceActions _actions;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly ICommandRegistry _commandRegistry;
    private readonly INotificationService _notificationService;
    private readonly IBindableCommandService _bindableCommandService;
    /// <summary>
    /// Builds a registry command from a preset's value and name; RegisterDynamicCommands calls it
    /// once per fetched preset.
    /// </summary>
    private readonly Func<string, string, ValsaNia.Contracts.Features.Commands.ICommand> _commandFactory;
    private readonly IControlledAudioComponentResolver _controlledAudioComponentResolver;
    private readonly IDevelopmentTools _developmentTools;
    private readonly ISecondaryModeActivationService _secondaryModeActivationService;
    private bool _isVisible;
    /// <summary>
    /// Null when nothing is attached or the component lacks the capability; in-flight loads and
    /// selections compare its reference to detect that the component changed underneath them.
    /// </summary>
    private IDiracPresetSelectionCapability? _diracCapability;
    /// <summary>
    /// Set only by SetSelectedPresetSilently so programmatic selection changes do not send a
    /// selection to the device.
    /// </summary>
    private bool _isUpdatingSelection;
    /// <summary>
    /// Only a successful LoadPresets sets this true, and IsVisible requires it.
    /// </summary>
    private bool _isDiracAccessible;
    /// <summary>
    /// Incremented by each selection attempt and by ResetPendingPresetSelection; a selection whose
    /// captured value no longer matches skips its remaining device and UI work.
    /// </summary>
    private long _presetSelectionVersion;
    /// <summary>
    /// Value a user selection is currently sending; while non-null, active-preset notifications are
    /// dropped so a device report of the old preset can't revert the UI mid-command.
    /// </summary>
    private string? _pendingPresetValue;
    /// <summary>
    /// Lets one selection talk to the device at a time; later selections wait here and then check
    /// whether they are still the newest.
    /// </summary>
    private readonly SemaphoreSlim _presetSelectionGate = new(1, 1);
    /// <summary>
    /// Raised by Attach, Detach, disconnects and each LoadPresets; a load keeps working only while
    /// its captured value still equals this.
    /// </summary>
    private long _presetLoadVersion;
    private DiracPresetItemViewModel? _selectedPreset;
    private bool _isLoading;
    private bool _noPresets;
    private bool _isDiracEnabled;
    /// <summary>
    /// Blocks overlapping enable/disable calls and is read by the toggle command's can-execute
    /// check.
    /// </summary>
    private bool _isTogglingDirac;

    public IAudioComponent? AttachedAudioComponent { get; private set; }
    public string? AttachedAudioComponentId => AttachedAudioComponent?.Id;
    public bool IsVisible
    {
        get => _isVisible;
        private set => SetField(ref _isVisible, value);
    }

    public ObservableCollection<DiracPresetItemViewModel> Presets { get; } = [];
    /// <summary>
    /// Creates a new array on each read, mapping each preset's value to its display name.
    /// </summary>
    public IReadOnlyList<RotaryChoiceOption> PresetOptions => Presets.Select(preset => new RotaryChoiceOption(preset.Value, preset.Name)).ToArray();

    public string? SelectedPresetId
    {
        get => SelectedPreset?.Value;
        set
        {
            // An id matching no preset, or more than one, leaves the selection unchanged.
            var matchingPresets = Presets.Where(preset => preset.Value == value).ToArray();
            if (matchingPresets.Length == 1)
            {
                SelectedPreset = matchingPresets[0];
            }
        }
    }

    public DiracPresetItemViewModel? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // SetField returns false for an unchanged value, so re-selecting the current preset
            // raises nothing and does not re-send it to the device.
            if (!SetField(ref _selectedPreset, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedPresetId));

            // User-driven changes, such as a rotary control writing SelectedPresetId, send the
            // selection to the device; silent updates don't, and clearing to null never does.
            if (!_isUpdatingSelection && value != null)
            {
                OnSelectPreset(value);
            }
        }
    }

    /// <summary>
    /// Used wherever the selection mirrors device or load state rather than user intent.
    /// </summary>
    private void SetSelectedPresetSilently(DiracPresetItemViewModel? value)
    {
        _isUpdatingSelection = true;
        SelectedPreset = value;
        _isUpdatingSelection = false;
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetField(ref _isLoading, value);
    }

    public bool NoPresets
    {
        get => _noPresets;
        set => SetField(ref _noPresets, value);
    }

    public bool IsDiracEnabled
    {
        get => _isDiracEnabled;
        set => SetField(ref _isDiracEnabled, value);
    }

    public ICommand SelectPresetCommand { get; }
    public ICommand OpenCompareToolCommand { get; }
    public ICommand ToggleDiracEnabledCommand { get; }
    public ICommand OpenPresetsGuideCommand { get; }

    public DiracPresetSelectionModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider,
        ICommandRegistry commandRegistry,
        IBindableCommandService bindableCommandService,
        Func<string, string, ValsaNia.Contracts.Features.Commands.ICommand> commandFactory,
        IControlledAudioComponentResolver controlledAudioComponentResolver,
        IDevelopmentTools developmentTools,
        IExternalUrlService externalUrlService,
        ISecondaryModeActivationService secondaryModeActivationService,
        DiracDeviceActions? actions = null)
    {
        // When null, the select and toggle paths check for it and use the capability instead.
        _actions = actions!;
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;
        _commandRegistry = commandRegistry;
        _notificationService = notificationService;
        _bindableCommandService = bindableCommandService;
        _commandFactory = commandFactory;
        _controlledAudioComponentResolver = controlledAudioComponentResolver;
        _developmentTools = developmentTools;
        _secondaryModeActivationService = secondaryModeActivationService;

        // Subscribe to collection changes to ensure PresetOptions is recalculated
        Presets.CollectionChanged += (_, _) => OnPropertyChanged(nameof(PresetOptions));

        // Can-execute states are re-queried after every property change this model raises, via the
        // base class.
        SelectPresetCommand = CreateCommand(OnSelectPreset, CanSelectPreset);
        // The compare tool needs a capability and at least one loaded preset; the toggle stays
        // blocked while a previous toggle is still running.
        OpenCompareToolCommand = CreateCommand(_ => OpenCompareTool(), _ => _diracCapability != null && Presets.Count > 0);
        ToggleDiracEnabledCommand = CreateCommand(_ => OnToggleDiracEnabled(), _ => _diracCapability != null && !_isTogglingDirac);
        OpenPresetsGuideCommand = CreateCommand(_ => externalUrlService.OpenUrl("https://audio-app.example/blog/introduction-to-presets#auto-select-dirac-profile-based-on-amplifier-input-source", "dirac_presets_guide"));
    }

    /// <summary>
    /// Resetting _isDiracAccessible keeps the card hidden until LoadPresets confirms access.
    /// Presets load here only if the component is already connected; otherwise a later Connected
    /// status notification starts the load.
    /// </summary>
    public async Task Attach(IAudioComponent audioComponent)
    {
        // Invalidate any in-flight preset load whose captured version
        // doesn't match — its continuation will bail before mutating
        // the new component's presets / visibility.
        Interlocked.Increment(ref _presetLoadVersion);

        _diracCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IDiracPresetSelectionCapability>();
        _isDiracAccessible = false;
        AttachedAudioComponent = audioComponent;
        UpdateVisibility();
        // Registering before loading lets status, hotkey and active-preset notifications reach
        // this model during and after the load.
        _notificationService.RegisterListener(this);

        if (audioComponent.Status == AudioComponentStatus.Connected)
        {
            await LoadPresets();
        }
    }

    /// <summary>
    /// Unlike the disconnect path, this also unregisters the listener and clears
    /// AttachedAudioComponent, so the model stops receiving notifications entirely.
    /// </summary>
    public async Task Detach()
    {
        // Invalidate the current load so an in-flight LoadPresets() that
        // started before Detach doesn't continue and mutate model state
        // (re-add presets, re-flip visibility / accessibility).
        Interlocked.Increment(ref _presetLoadVersion);
        // Also invalidates any queued or running selection so it does not update the UI for the
        // old component.
        ResetPendingPresetSelection();

        _diracCapability?.StopMonitoring();
        _notificationService.UnregisterListener(this);
        // Must run before Presets is cleared, because UnregisterDynamicCommands walks the current
        // items to find each CommandId.
        UnregisterDynamicCommands();
        AttachedAudioComponent = null;
        _diracCapability = null;
        _isDiracAccessible = false;

        await _dispatcherService.InvokeAsync(() =>
        {
            Presets.Clear();
            SetSelectedPresetSilently(null);
            IsLoading = false;
            NoPresets = false;
            UpdateVisibility();
        });
    }

    /// <summary>
    /// Notifications for other components are ignored. Reconnecting reloads the presets; any other
    /// status tears down like Detach but keeps the component attached and the listener registered.
    /// </summary>
    public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        if (notification.AudioComponent.Id != AttachedAudioComponentId)
        {
            return;
        }

        // Recomputed first so the card hides as soon as the component leaves the Connected state.
        UpdateVisibility();

        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            await LoadPresets();
        }
        else
        {
            // Same teardown order as Detach: invalidate loads and selections, stop monitoring,
            // unregister commands while Presets still holds the items, then clear UI state on the
            // dispatcher.
            Interlocked.Increment(ref _presetLoadVersion);
            ResetPendingPresetSelection();
            _diracCapability?.StopMonitoring();
            UnregisterDynamicCommands();
            _isDiracAccessible = false;
            await _dispatcherService.InvokeAsync(() =>
            {
                Presets.Clear();
                SetSelectedPresetSilently(null);
                NoPresets = false;
                IsLoading = false;
            });
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Visible only when a capability exists, the last load found Dirac accessible, and the
    /// component is connected; the assignment goes through the dispatcher service so background
    /// continuations can call this.
    /// </summary>
    private void UpdateVisibility()
    {
        _dispatcherService.Invoke(() =>
        {
            IsVisible = _diracCapability != null && _isDiracAccessible
                        && AttachedAudioComponent?.Status == AudioComponentStatus.Connected;
        });
    }

    /// <summary>
    /// Returns without changes when no capability is set or the component isn't connected.
    /// Otherwise it clears the list, checks accessibility, fetches presets and the enabled state,
    /// and publishes them on the dispatcher, re-checking IsCurrent after every await so an attach,
    /// detach, disconnect or newer load abandons this one.
    /// </summary>
    private async Task LoadPresets()
    {
        var capability = _diracCapability;
        if (capability is null)
            return;

        var component = AttachedAudioComponent;
        if (component is null || component.Status != AudioComponentStatus.Connected)
            return;

        // Capture a version that stays equal to _presetLoadVersion only
        // until the next Attach/Detach. All mutations below are gated on
        // that version, so a stale load (e.g., the user switched
        // tiles/rooms mid-load) silently no-ops instead of leaking its
        // presets/visibility state into the new component.
        var version = Interlocked.Increment(ref _presetLoadVersion);

        // A load stays current only while no newer version was issued, the same capability and
        // component are attached, and the component is still connected; for example a load that
        // captured 5 stops once Detach raises the counter to 6.
        bool IsCurrent() =>
            version == Interlocked.Read(ref _presetLoadVersion)
            && ReferenceEquals(capability, _diracCapability)
            && ReferenceEquals(component, AttachedAudioComponent)
            && component.Status == AudioComponentStatus.Connected;

        await _dispatcherService.InvokeAsync(() =>
        {
            if (!IsCurrent()) return;
            // Cancels any pending user selection, since the items it refers to are about to be
            // replaced.
            ResetPendingPresetSelection();
            IsLoading = true;
            NoPresets = false;
            // Commands are unregistered before Presets.Clear because the unregister pass looks
            // them up from the current items.
            UnregisterDynamicCommands();
            Presets.Clear();
            SetSelectedPresetSilently(null);
        });

        try
        {
            if (!IsCurrent()) return;

            // A false answer hides the card without fetching presets; the finally block still
            // clears IsLoading and starts monitoring.
            var isAccessible = await capability.IsDiracAccessible();
            if (!IsCurrent()) return;

            if (!isAccessible)
            {
                await _dispatcherService.InvokeAsync(() =>
                {
                    if (!IsCurrent()) return;
                    _isDiracAccessible = false;
                    UpdateVisibility();
                });
                return;
            }

            var presets = await capability.GetPresets();
            if (!IsCurrent()) return;

            // No IsCurrent check follows this await; the dispatcher block below makes it before
            // any state changes.
            var isDiracEnabled = await capability.IsDiracEnabled();

            await _dispatcherService.InvokeAsync(() =>
            {
                // Final gate before mutating shared model state with the
                // results of an async load. If a Detach + re-Attach
                // happened while we were awaiting the capability calls,
                // bail silently.
                if (!IsCurrent()) return;

                _isDiracAccessible = true;
                IsDiracEnabled = isDiracEnabled;
                Presets.Clear();
                RegisterDynamicCommands(presets);
                foreach (var preset in presets)
                {
                    var item = new DiracPresetItemViewModel(preset);
                    Presets.Add(item);
                    // If several presets report IsActive, the last one in list order ends up
                    // selected; if none does, the selection stays null.
                    if (preset.IsActive)
                    {
                        SetSelectedPresetSilently(item);
                    }
                }
                // An accessible device with an empty preset list shows the no-presets state.
                NoPresets = Presets.Count == 0;
                UpdateHotkeyDisplayStrings();
                UpdateVisibility();
            });
        }
        catch
        {
            // Any failure in the capability calls marks Dirac inaccessible, hides the card and
            // sets NoPresets.
            await _dispatcherService.InvokeAsync(() =>
            {
                if (!IsCurrent()) return;
                _isDiracAccessible = false;
                UpdateVisibility();
                NoPresets = true;
            });
        }
        finally
        {
            // Runs on success, the not-accessible path and failures alike, but only for a current
            // load, so a stale load never restarts monitoring on a replaced capability.
            await _dispatcherService.InvokeAsync(() =>
            {
                if (!IsCurrent()) return;
                IsLoading = false;
                capability.StartMonitoring();
            });
        }
    }

    /// <summary>
    /// UnregisterDynamicCommands removes only commands whose ids equal an item's CommandId, which
    /// is "SelectDiracPreset:" plus the preset value, so cleanup finds these only if the factory's
    /// ids follow that form.
    /// </summary>
    private void RegisterDynamicCommands(IReadOnlyCollection<DiracPreset> presets)
    {
        // Register dynamic commands for each preset
        foreach (var preset in presets)
        {
            ValsaNia.Contracts.Features.Commands.ICommand command = _commandFactory(preset.Value, preset.Name);
            _commandRegistry.Register(command);
        }
    }

    private void UnregisterDynamicCommands()
    {
        // Unregister dynamic commands for this component
        foreach (var preset in Presets)
        {
            try 
            {
                // Commands absent from the registry are skipped, and exceptions from lookup or
                // removal are swallowed so one failure doesn't stop the rest of the pass.
                var command = _commandRegistry.FindCommand(preset.CommandId);
                if (command != null)
                {
                    _commandRegistry.Unregister(command);
                }
            }
            catch 
            {
                // Ignore if command not found
            }
        }
    }

    /// <summary>
    /// Refreshes the hotkey display string on each preset view-model from the persisted
    /// hotkey configuration. Called after presets reload and after the user saves a new
    /// hotkey, so the inline binding indicator stays in sync.
    /// </summary>
    private void UpdateHotkeyDisplayStrings()
    {
        foreach (var preset in Presets)
        {
            preset.HotkeyDisplayString = _bindableCommandService.GetHotkeyDisplayString(preset.CommandId);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Fires after the user saves a new hotkey from the Settings page. Recomputes which preset
    /// (if any) is bound on this card so the inline hotkey indicator reflects the new mapping.
    /// </remarks>
    public Task HandleNotification(HotkeyConfigurationChanged notification)
    {
        // Recomputes every item's indicator, since the saved hotkey may have moved from one preset
        // to another.
        _dispatcherService.Invoke(UpdateHotkeyDisplayStrings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies only to the attached component. While a user selection is pending, the notification
    /// is dropped so a report of the old preset can't undo the selection in progress.
    /// </summary>
    public Task HandleNotification(DiracActivePresetChangedNotification notification)
    {
        if (notification.AudioComponentId != AttachedAudioComponent?.Id)
        {
            return Task.CompletedTask;
        }

        _dispatcherService.Invoke(() =>
        {
            if (_pendingPresetValue != null)
            {
                return;
            }

            foreach (var preset in Presets)
            {
                // Items whose value equals the reported one are marked active and all others
                // cleared; an unknown value clears every flag and, below, the selection.
                preset.IsActive = preset.Value == notification.ActivePreset.Value;
            }
            var matchedPreset = Presets.FirstOrDefault(p => p.Value == notification.ActivePreset.Value);
            SetSelectedPresetSilently(matchedPreset);
            // A reported value of "0" shows Dirac as disabled, any other value as enabled.
            IsDiracEnabled = notification.ActivePreset.Value != "0";
        });
        return Task.CompletedTask;
    }

    private bool CanSelectPreset(object? parameter)
    {
        return parameter is DiracPresetItemViewModel && _diracCapability != null;
    }

    /// <summary>
    /// Runs fire-and-forget from the command and from the SelectedPreset setter. On success the
    /// active flags follow the chosen value; on failure the device is asked for its active preset
    /// and the UI falls back to that, or to the preset active before the attempt.
    /// </summary>
    private async void OnSelectPreset(object? parameter)
    {
        if (parameter is not DiracPresetItemViewModel preset || _diracCapability is not { } capability)
        {
            return;
        }

        // Captured before waiting. If the user picks A then B quickly, A gets 1 and starts sending
        // while B gets 2 and waits; A's UI update then sees 2 and skips, and B, on acquiring the
        // gate, still matches 2 and sends.
        var version = ++_presetSelectionVersion;
        // Remembered before the call so a failed selection can fall back to it if the device can't
        // be read either.
        var previous = Presets.FirstOrDefault(p => p.IsActive);
        _pendingPresetValue = preset.Value;
        await _presetSelectionGate.WaitAsync();
        try
        {
            // A newer selection or a reset may have happened while this command waited on the gate.
            if (version != _presetSelectionVersion || !ReferenceEquals(capability, _diracCapability))
            {
                return;
            }

            if (_actions is not null)
            {
                // Goes through the actions object with the component id when one was supplied,
                // otherwise straight to the capability.
                await _actions.Select(capability.AudioComponentId, preset.Value);
            }
            else
            {
                await capability.SelectPreset(preset.Value);
            }

            await _dispatcherService.InvokeAsync(() =>
            {
                if (version != _presetSelectionVersion || !ReferenceEquals(capability, _diracCapability))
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
            // Confirm with the device, but never let an old poll overwrite a newer command.
            if (version != _presetSelectionVersion || !ReferenceEquals(capability, _diracCapability))
            {
                return;
            }

            // Fallback order: the device's reported active preset, then the preset active before
            // this attempt, then null, which clears the selection and leaves IsDiracEnabled
            // unchanged.
            var activeValue = previous?.Value;
            try
            {
                var activePreset = await capability.GetActivePreset();
                activeValue = activePreset?.Value ?? activeValue;
            }
            catch
            {
            }

            await _dispatcherService.InvokeAsync(() =>
            {
                if (version != _presetSelectionVersion || !ReferenceEquals(capability, _diracCapability))
                {
                    return;
                }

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
            // Only the newest selection clears the pending marker, so an older one finishing late
            // leaves it set for the newer one. The gate is released on every path, including the
            // early returns.
            if (version == _presetSelectionVersion)
            {
                _pendingPresetValue = null;
            }

            _presetSelectionGate.Release();
        }
    }

    private void ResetPendingPresetSelection()
    {
        // Invalidate any older selection thread. Waiters captured the
        // current version before queueing, so they will no-op once they
        // acquire the gate after this reset.
        _presetSelectionVersion++;
        // Clearing the marker lets active-preset notifications update the list again.
        _pendingPresetValue = null;
    }

    /// <summary>
    /// Only sends the command and sets no model state; IsDiracEnabled changes later through
    /// active-preset notifications or a reload. Errors are swallowed and the flag is always
    /// cleared, so the toggle can be used again.
    /// </summary>
    private async void OnToggleDiracEnabled()
    {
        if (_diracCapability == null || _isTogglingDirac)
        {
            return;
        }
        
        // A plain field raises no property change, so the command's can-execute state is
        // re-queried only when some other property of this model changes.
        _isTogglingDirac = true;
        try
        {
            // The direction follows the current IsDiracEnabled: enabled means disable, otherwise
            // enable.
            if (IsDiracEnabled)
            {
                if (_actions is not null)
                {
                    await _actions.SetEnabled(_diracCapability.AudioComponentId, false);
                }
                else
                {
                    await _diracCapability.DisableDirac();
                }
            }
            else
            {
                if (_actions is not null)
                {
                    await _actions.SetEnabled(_diracCapability.AudioComponentId, true);
                }
                else
                {
                    await _diracCapability.EnableDirac();
                }
            }
        }
        catch
        {
            // Swallow errors from the toggle operation
        }
        finally
        {
            _isTogglingDirac = false;
        }
    }

    /// <summary>
    /// Fetches a fresh preset list instead of using Presets and returns silently if that fails. A
    /// music player is optional: without one the payload carries null playback and now-playing
    /// capabilities and an empty player id.
    /// </summary>
    private async void OpenCompareTool()
    {
        if (_diracCapability == null)
        {
            return;
        }

        IReadOnlyCollection<DiracPreset> presets;
        try
        {
            presets = await _diracCapability.GetPresets();
        }
        catch
        {
            return;
        }

        var musicPlayerComponent = _controlledAudioComponentResolver.FindControlledAudioComponent(AudioComponentType.MusicPlayer);
        IPlaybackPositionControlCapability? playbackPositionCapability = null;
        INowPlayingUpdatesCapability? nowPlayingCapability = null;
        var musicPlayerComponentId = string.Empty;
        if (musicPlayerComponent != null)
        {
            var musicPlayerCapabilities = _capabilitiesProvider.GetCapabilitiesFor(musicPlayerComponent);
            playbackPositionCapability = musicPlayerCapabilities.FindCapability<IPlaybackPositionControlCapability>();
            nowPlayingCapability = musicPlayerCapabilities.FindCapability<INowPlayingUpdatesCapability>();
            musicPlayerComponentId = musicPlayerComponent.Id;
        }

        var payload = new DiracCompareActivationPayload
        {
            DiracCapability = _diracCapability,
            PlaybackPositionCapability = playbackPositionCapability,
            NowPlayingCapability = nowPlayingCapability,
            MusicPlayerComponentId = musicPlayerComponentId,
            DiracProfiles = presets,
            NotificationService = _notificationService,
            DispatcherService = _dispatcherService,
            DevelopmentTools = _developmentTools
        };

        // The compare mode receives every service it needs in this one payload, activated under
        // the "dirac-compare" key.
        _secondaryModeActivationService.Activate("dirac-compare", payload);
    }
}
