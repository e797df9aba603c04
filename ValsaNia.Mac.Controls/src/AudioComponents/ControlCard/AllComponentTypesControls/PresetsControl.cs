/*
 * Shows the attached audio component's presets as tiles, taken from its preset capability while
 * the component is connected, and lets the user start one. Attach resolves the capability and
 * reads per-component settings before loading, while detach and any non-connected status clear the
 * list. A shared version counter is bumped by attach, detach, disconnect and each load, and every
 * asynchronous stage checks it before touching list or flag state, which it changes only through
 * the dispatcher. Hidden preset numbers and a custom order are kept as comma-separated settings
 * keyed by component Id, and the options dialog rewrites both.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Mac.Controls.General;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

/// <summary>
/// Copies the preset's number, name and image addresses once at construction; only Image changes
/// later, through SetField, so a tile can refresh when its picture arrives after the list is shown.
/// </summary>
public class PresetItemViewModel : BaseViewModel
{
    #region Construction

    public PresetItemViewModel(Preset preset)
    {
        Number = preset.Number;
        Name = preset.Name;
        ImageUri = preset.Image;
        FallbackImageUris = preset.FallbackImages;
    }

    #endregion

    #region Properties

    public int Number { get; }
    public string Name { get; }
    public Uri? ImageUri { get; }
    public IReadOnlyList<Uri> FallbackImageUris { get; }
    private IImage? _image;
    public IImage? Image
    {
        get => _image;
        set => SetField(ref _image, value);
    }

    /// <summary>
    /// For example, Number 7 gives "Preset 7".
    /// </summary>
    public string Description => $"Preset {Number}";

    #endregion
}

/// <summary>
/// ViewModel for the Presets control card. Shows the attached audio component's presets,
/// applying the user's hidden presets and custom order.
/// </summary>
public class PresetsControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel
{
    #region Fields

    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IUserSettings _userSettings;
    private readonly ILogger<PresetsControlViewModel>? _logger;
    private IPresetCapability? _presetCapability;
    /// <summary>
    /// Captured by each async stage and compared with the current value; a mismatch means a later
    /// attach, detach, status change or load has superseded that stage.
    /// </summary>
    private int _loadVersion;
    private PresetItemViewModel? _selectedPreset;
    private bool _isLoadingVisibility;
    private bool _noPresetsVisibility;

    #endregion

    #region Presentation

    public PresetItemViewModel? SelectedPreset
    {
        get => _selectedPreset;
        set => SetField(ref _selectedPreset, value);
    }

    public bool IsLoadingVisibility
    {
        get => _isLoadingVisibility;
        set => SetField(ref _isLoadingVisibility, value);
    }

    public bool NoPresetsVisibility
    {
        get => _noPresetsVisibility;
        set => SetField(ref _noPresetsVisibility, value);
    }

    #endregion

    #region User preferences

    public ICommand StartPresetCommand { get; }
    public ICommand OpenOptionsCommand { get; }
    public ObservableCollection<PresetItemViewModel> Presets { get; } = [];
    /// <summary>
    /// The full deduplicated list from the last load, whereas Presets holds only the visible items
    /// in the custom order.
    /// </summary>
    private readonly List<PresetItemViewModel> _allPresets = [];
    private HashSet<int> _hiddenPresetNumbers = [];
    private List<int> _presetOrder = [];

    #endregion

    #region Construction

    public PresetsControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider,
        IUserSettings userSettings,
        ILogger<PresetsControlViewModel>? logger = null)
        : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
    {
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;
        _userSettings = userSettings;
        _logger = logger;
        StartPresetCommand = new RelayCommand(OnStartPreset, CanStartPreset);
        // Options stay unavailable until a load has produced at least one preset.
        OpenOptionsCommand = new RelayCommand(_ => OnOpenOptions(), _ => _allPresets.Count > 0);
    }

    /// <summary>
    /// Keys include the component Id, so each component keeps its own preferences; with nothing
    /// attached the key is null, loading yields an empty list and saving does nothing.
    /// </summary>
    string? HiddenPresetsSettingsKey
        => AttachedAudioComponent is null ? null : $"Presets_{AttachedAudioComponent.Id}_HiddenPresets";

    string? PresetOrderSettingsKey
        => AttachedAudioComponent is null ? null : $"Presets_{AttachedAudioComponent.Id}_PresetOrder";

    #endregion

    #region Attach

    public override async Task Attach(IAudioComponent audioComponent)
    {
        // Bumping first invalidates any load still running for the previous component before the
        // capability is replaced.
        Interlocked.Increment(ref _loadVersion);
        _presetCapability = _capabilitiesProvider
            .GetCapabilitiesFor(audioComponent)
            .FindCapability<IPresetCapability>();

        await base.Attach(audioComponent);

        // The settings keys read AttachedAudioComponent, so they are loaded after the base attach
        // rather than before it.
        _hiddenPresetNumbers = LoadHiddenPresetNumbers();
        _presetOrder = LoadPresetOrder();

        // A component that is not yet connected gets its presets later, when the status
        // notification reports Connected.
        if (audioComponent.Status == AudioComponentStatus.Connected)
            await LoadPresets();
    }

    public override async Task Detach()
    {
        // The clear runs only if nothing bumped the counter in the meantime, so a quick
        // re-attach's freshly loaded list is not wiped.
        var loadVersion = Interlocked.Increment(ref _loadVersion);
        await base.Detach();

        _presetCapability = null;
        await _dispatcherService.InvokeAsync(() =>
        {
            if (loadVersion == Volatile.Read(ref _loadVersion))
                ClearPresets();
        });
    }

    #endregion

    #region Component status changed

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);

        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            await LoadPresets();
        }
        else
        {
            // Same guard as in Detach: a reconnect that starts a new load before this clear runs
            // wins.
            var loadVersion = Interlocked.Increment(ref _loadVersion);
            await _dispatcherService.InvokeAsync(() =>
            {
                if (loadVersion == Volatile.Read(ref _loadVersion))
                    ClearPresets();
            });
        }
    }

    #endregion
    #region Load presets

    /// <summary>
    /// Resets both lists, the selection and both indicators; callers run it on the UI thread
    /// through the dispatcher.
    /// </summary>
    private void ClearPresets()
    {
        _allPresets.Clear();
        Presets.Clear();
        SelectedPreset = null;
        NoPresetsVisibility = false;
        IsLoadingVisibility = false;
    }

    /// <summary>
    /// A component without a preset capability hides the card outright; otherwise the base class
    /// decides.
    /// </summary>
    protected override void UpdateVisibility()
    {
        if (_presetCapability is null)
        {
            Visibility = false;
            return;
        }

        base.UpdateVisibility();
    }

    /// <summary>
    /// Each await is followed by an IsCurrentLoad check, so a load overtaken by a detach, a status
    /// change or another load stops without touching the lists.
    /// </summary>
    private async Task LoadPresets()
    {
        // Snapshots taken so that later checks compare against the component this load started
        // for.
        var component = AttachedAudioComponent;
        var presetCapability = _presetCapability;
        if (presetCapability is null || component is null || component.Status != AudioComponentStatus.Connected)
            return;

        var loadVersion = Interlocked.Increment(ref _loadVersion);

        try
        {
            // Set the busy state on the UI thread.
            await _dispatcherService.InvokeAsync(() =>
            {
                if (!IsCurrentLoad(loadVersion, component))
                    return;
                ClearPresets();
                IsLoadingVisibility = true;
            });
            if (!IsCurrentLoad(loadVersion, component))
                return;

            var presets = await presetCapability.GetPresets();
            if (!IsCurrentLoad(loadVersion, component))
                return;

            // DistinctBy keeps the first preset of each number, so numbers 1, 2, 2, 3 give three
            // tiles; ApplyCustomOrder relies on this because ToDictionary throws on a repeated
            // key.
            var presetItems = presets
                .DistinctBy(preset => preset.Number)
                .Select(preset => new PresetItemViewModel(preset))
                .ToArray();

            await _dispatcherService.InvokeAsync(() =>
            {
                if (!IsCurrentLoad(loadVersion, component))
                    return;

                _allPresets.Clear();
                _allPresets.AddRange(presetItems);
                RefreshVisiblePresets();
                IsLoadingVisibility = false;
            });
            if (!IsCurrentLoad(loadVersion, component))
                return;

            // Resolve the images in the background; each tile updates when its own image arrives.
            await Task.WhenAll(presetItems
                .Where(p => p.ImageUri is not null)
                .Select(async presetItem =>
                {
                    // ConfigureAwait(false) lets the continuation leave the UI thread, which is
                    // why the Image assignment goes through the dispatcher; a null result leaves
                    // the tile without a picture.
                    var image = await RemoteImageLoader.LoadAsync(presetItem.ImageUri!, presetItem.FallbackImageUris, _logger)
                        .ConfigureAwait(false);
                    if (image is null)
                        return;
                    await _dispatcherService.InvokeAsync(() =>
                    {
                        if (IsCurrentLoad(loadVersion, component))
                            presetItem.Image = image;
                    });
                }));
        }
        catch (Exception ex)
        {
            // Failures from GetPresets or image loading are logged and not rethrown.
            _logger?.LogError(ex, "Failed to load presets for audio component {AudioComponentId}.", component.Id);
        }
        finally
        {
            // Turns the spinner off even after a failure, but only for the current load, so it
            // cannot hide a newer load's spinner.
            await _dispatcherService.InvokeAsync(() =>
            {
                if (IsCurrentLoad(loadVersion, component))
                    IsLoadingVisibility = false;
            });
        }
    }

    /// <summary>
    /// A load is current only while no newer version exists, the same component instance is still
    /// attached and that component is still connected.
    /// </summary>
    private bool IsCurrentLoad(int loadVersion, IAudioComponent audioComponent)
        => loadVersion == Volatile.Read(ref _loadVersion)
           && ReferenceEquals(audioComponent, AttachedAudioComponent)
           && audioComponent.Status == AudioComponentStatus.Connected;

    /// <summary>
    /// Re-applies the hidden/ordering preferences to the list of loaded presets.
    /// </summary>
    private void RefreshVisiblePresets()
    {
        Presets.Clear();

        // The custom order is applied first, and hidden numbers are filtered out afterwards.
        foreach (var preset in ApplyCustomOrder().Where(p => !_hiddenPresetNumbers.Contains(p.Number)))
            Presets.Add(preset);

        // Also true when presets were loaded but the user has hidden every one.
        NoPresetsVisibility = Presets.Count == 0;
    }

    /// <summary>
    /// Orders the full preset list by the user's custom order, keeping any presets that are new since the order was saved.
    /// </summary>
    private IEnumerable<PresetItemViewModel> ApplyCustomOrder()
    {
        // For example, loaded 1, 2, 3, 4 with saved order 3, 9, 1 gives 3, 1 and then 2, 4: saved
        // numbers that are no longer present are skipped, and presets missing from the order
        // follow in load order.
        if (_presetOrder.Count == 0)
            return _allPresets;

        var unordered = _allPresets.ToDictionary(p => p.Number);
        var ordered = new List<PresetItemViewModel>(_allPresets.Count);

        foreach (var number in _presetOrder)
        {
            if (unordered.Remove(number, out var preset))
                ordered.Add(preset);
        }

        ordered.AddRange(_allPresets.Where(p => unordered.ContainsKey(p.Number)));
        return ordered;
    }

    #endregion

    #region Preset commands

    private bool CanStartPreset(object? parameter)
        => CanInteract
           && parameter is PresetItemViewModel
           && _presetCapability is not null;

    /// <summary>
    /// Exceptions are caught here because this is async void; the selection moves only after a
    /// successful start and only if the same component is still attached.
    /// </summary>
    private async void OnStartPreset(object? parameter)
    {
        if (!CanInteract || parameter is not PresetItemViewModel preset || _presetCapability is null)
            return;

        var component = AttachedAudioComponent;
        try
        {
            var startPresetResult = await _presetCapability.StartPreset(preset.Number);
            if (startPresetResult.IsSuccess && ReferenceEquals(component, AttachedAudioComponent))
                await _dispatcherService.InvokeAsync(() => SelectedPreset = preset);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not start preset {PresetNumber} for {ComponentId}", preset.Number, component?.Id);
        }
    }

    private async void OnOpenOptions()
    {
        var component = AttachedAudioComponent;
        if (component is null)
            return;

        // Dialog keys are preset numbers as strings, parsed back with int.Parse, and an item is
        // marked visible when its number is not hidden.
        var currentItems = ApplyCustomOrder()
            .Select(p => new ListCustomizationItem(p.Number.ToString(), p.Name, !_hiddenPresetNumbers.Contains(p.Number)))
            .ToList();

        var dialog = new ListCustomizationDialog(
            "Configure Presets",
            "Choose which presets to show for quick access and adjust their order.",
            currentItems);

        var result = await dialog.ShowDialogWithOwnerAsync();
        // Anything other than a true result discards the edits, as does a component change while
        // the dialog was open.
        if (result != true || !ReferenceEquals(component, AttachedAudioComponent))
            return;

        // The order takes every dialog item, hidden ones included, so hidden presets keep their
        // place if they are shown again.
        _presetOrder = dialog.Items.Select(i => int.Parse(i.Key)).ToList();
        _hiddenPresetNumbers = dialog.Items.Where(i => !i.IsVisible).Select(i => int.Parse(i.Key)).ToHashSet();
        SaveHiddenPresetNumbers();
        SavePresetOrder();
        RefreshVisiblePresets();
    }

    private HashSet<int> LoadHiddenPresetNumbers()
        => ParseNumberList(HiddenPresetsSettingsKey is { } key ? _userSettings.GetValue(key) : null).ToHashSet();

    private List<int> LoadPresetOrder()
        => ParseNumberList(PresetOrderSettingsKey is { } key ? _userSettings.GetValue(key) : null);

    /// <summary>
    /// Null or empty input gives an empty list, and unparsable entries are dropped, so "3,,x,1"
    /// yields 3 and 1.
    /// </summary>
    private static List<int> ParseNumberList(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return [];

        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var n) ? n : (int?)null)
            .Where(n => n.HasValue)
            .Select(n => n!.Value)
            .ToList();
    }

    private void SaveHiddenPresetNumbers()
    {
        if (HiddenPresetsSettingsKey is { } key)
            _userSettings.SetValue(key, string.Join(",", _hiddenPresetNumbers));
    }

    private void SavePresetOrder()
    {
        if (PresetOrderSettingsKey is { } key)
            _userSettings.SetValue(key, string.Join(",", _presetOrder));
    }

    #endregion
}
