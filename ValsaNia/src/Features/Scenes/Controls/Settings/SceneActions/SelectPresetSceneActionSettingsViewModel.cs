/*
 * Backs the settings editor for a scene action that picks a numbered preset on a stored audio
 * component. The component id and the preset number live in the settings dictionary as strings.
 * Construction resolves the component for display and starts an unawaited load. That load reads
 * presets through the component's preset capability, fills Presets and re-selects the saved
 * number. Selecting a preset stores its number and calls RaiseSettingsChanged, but restoring a
 * selection during the load does not.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

internal class SelectPresetSceneActionSettingsViewModel : SceneActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string PresetNumberParameterName = "PresetNumber";

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    private CompactAudioComponentItem? _audioComponent;
    private PresetItem? _selectedPreset;
    private bool _isLoadingPresets;
    private bool _noPresetsAvailable;

    public ObservableCollection<PresetItem> Presets { get; } = new();

    public SelectPresetSceneActionSettingsViewModel(
        ISceneAction sceneAction,
        SceneActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(sceneAction, settings)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;

        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        // The constructor returns before Presets is filled; IsLoadingPresets and
        // NoPresetsAvailable report progress to the view.
        _ = LoadPresetsAsync();
    }

    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    public PresetItem? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // The selection is saved only when SetField returns true.
            if (SetField(ref _selectedPreset, value))
            {
                SaveSettings();
            }
        }
    }

    public bool IsLoadingPresets
    {
        get => _isLoadingPresets;
        private set => SetField(ref _isLoadingPresets, value);
    }

    public bool NoPresetsAvailable
    {
        get => _noPresetsAvailable;
        private set => SetField(ref _noPresetsAvailable, value);
    }

    private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        // Any exception here, including a failed registration lookup, is swallowed and
        // AudioComponent stays null.
        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            var compactItem = new CompactAudioComponentItem(registration);

            // Update with current status
            var component = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
            // Status is copied only for a component currently in ActiveComponents.
            if (component != null)
            {
                compactItem.UpdateStatus(component.Status);
            }

            AudioComponent = compactItem;
        }
        catch
        {
            // Component not registered, ignore
        }
    }

    private async Task LoadPresetsAsync()
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
        // These early exits set the empty state without touching IsLoadingPresets, so the view
        // never shows loading for them.
        if (component == null || component.Status != AudioComponentStatus.Connected)
        {
            NoPresetsAvailable = true;
            return;
        }

        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
        var presetCapability = capabilities.FindCapability<Contracts.Features.AudioComponents.Capabilities.Presets.IPresetCapability>();

        if (presetCapability == null)
        {
            NoPresetsAvailable = true;
            return;
        }

        IsLoadingPresets = true;
        NoPresetsAvailable = false;

        // The finally resets IsLoadingPresets even if GetPresets throws; Presets is left unchanged
        // in that case because Clear runs after the await.
        try
        {
            var presets = await presetCapability.GetPresets();

            Presets.Clear();
            foreach (var preset in presets)
            {
                Presets.Add(new PresetItem(preset));
            }

            NoPresetsAvailable = Presets.Count == 0;

            // Restore saved selection
            RestoreSelection();
        }
        finally
        {
            IsLoadingPresets = false;
        }
    }

    private void RestoreSelection()
    {
        // A missing or non-numeric stored value leaves the selection as it is. For example, stored
        // "3" parses to 3 and selects the preset whose Number is 3, or null if no preset has that
        // number.
        if (Settings.Parameters.TryGetValue(PresetNumberParameterName, out var presetNumberStr) &&
            int.TryParse(presetNumberStr, out var presetNumber))
        {
            // Writing the field directly skips SaveSettings, so restoring neither rewrites the
            // settings nor calls RaiseSettingsChanged.
            _selectedPreset = Presets.FirstOrDefault(p => p.Number == presetNumber);
            OnPropertyChanged(nameof(SelectedPreset));
        }
    }

    private void SaveSettings()
    {
        if (_selectedPreset != null)
        {
            // The number is stored as text, e.g. 3 becomes "3", to match the parse in
            // RestoreSelection.
            Settings.Parameters[PresetNumberParameterName] = _selectedPreset.Number.ToString();
        }
        else
        {
            Settings.Parameters.Remove(PresetNumberParameterName);
        }
        RaiseSettingsChanged();
    }
}

internal class PresetItem
{
    public PresetItem(Contracts.Features.AudioComponents.Capabilities.Presets.Preset preset)
    {
        Number = preset.Number;
        Name = preset.Name;
        ImageUri = preset.Image;
    }

    public int Number { get; }
    public string Name { get; }
    public Uri? ImageUri { get; }

    /// <summary>
    /// For example, Number 3 and Name "Jazz" display as "3. Jazz".
    /// </summary>
    public string DisplayName => $"{Number}. {Name}";
}
