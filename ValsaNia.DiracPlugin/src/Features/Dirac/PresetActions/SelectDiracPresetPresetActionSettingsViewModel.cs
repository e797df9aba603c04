/*
 * Backs the settings editor of the preset-selection action. The constructor shows the saved
 * component and starts fetching that device's Dirac presets without awaiting, so Presets fills in
 * after construction. Once the list arrives, the stored preset value is matched back to an item.
 * Choosing an item writes its value into the shared settings parameters and raises a
 * settings-changed notification.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

internal class SelectDiracPresetPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    /// <summary>
    /// These keys must equal the ones the action reads, or the saved value is never found at
    /// execution.
    /// </summary>
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string PresetValueParameterName = "PresetValue";

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public SelectDiracPresetPresetActionSettingsViewModel(
        IPresetAction presetAction,
        PresetActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(presetAction, settings)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        // The task is not awaited, so IsLoadingPresets is what tells the view that the fetch is
        // still running.
        LoadPresetsAsync();
    }

    public ObservableCollection<DiracPresetItem> Presets { get; } = [];

    private CompactAudioComponentItem? _audioComponent;
    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    private DiracPresetItem? _selectedPreset;
    public DiracPresetItem? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // SetField reports whether the value changed, so picking the already selected item
            // does not save again.
            if (SetField(ref _selectedPreset, value))
            {
                SaveSettings();
            }
        }
    }

    private bool _isLoadingPresets;
    public bool IsLoadingPresets
    {
        get => _isLoadingPresets;
        private set => SetField(ref _isLoadingPresets, value);
    }

    private bool _noPresetsAvailable;
    public bool NoPresetsAvailable
    {
        get => _noPresetsAvailable;
        private set => SetField(ref _noPresetsAvailable, value);
    }

    private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? componentId))
        {
            return;
        }

        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            if (registration is null)
            {
                return;
            }

            // The item is built from the registration even when the component is not active; its
            // status is updated only when an active component with the same id exists.
            var item = new CompactAudioComponentItem(registration);
            var activeComponent = audioComponentManager.ActiveComponents
                .FirstOrDefault(c => c.Id == registration.Id);
            if (activeComponent is not null)
            {
                item.UpdateStatus(activeComponent.Status);
            }

            AudioComponent = item;
        }
        catch
        {
            // Keep a usable settings dialog even when the component is missing or broken.
        }
    }

    private async Task LoadPresetsAsync()
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? componentId))
        {
            return;
        }

        var component = _audioComponentManager.ActiveComponents
            .FirstOrDefault(c => c.Id == componentId);
        // An absent or unconnected component can't be asked for presets, so it goes straight to
        // the no-presets state.
        if (component is not { Status: AudioComponentStatus.Connected })
        {
            NoPresetsAvailable = true;
            return;
        }

        var capability = _capabilitiesProvider.GetCapabilitiesFor(component)
            .FindCapability<IDiracPresetSelectionCapability>();
        if (capability is null)
        {
            NoPresetsAvailable = true;
            return;
        }

        IsLoadingPresets = true;
        NoPresetsAvailable = false;
        try
        {
            var presets = await capability.GetPresets();
            // The list is cleared only after the fetch returns, so a failed fetch keeps the
            // previous items, and the finally block still clears the loading flag.
            Presets.Clear();
            foreach (var preset in presets)
            {
                Presets.Add(new DiracPresetItem(preset));
            }

            NoPresetsAvailable = Presets.Count == 0;
            RestoreSelection();
        }
        finally
        {
            IsLoadingPresets = false;
        }
    }

    private void RestoreSelection()
    {
        if (Settings.Parameters.TryGetValue(PresetValueParameterName, out string? presetValue))
        {
            // Assigning the field directly skips SaveSettings, so restoring neither rewrites the
            // parameter nor raises a settings change. If no listed preset matches, the selection
            // becomes null while the stored parameter stays unchanged.
            _selectedPreset = Presets.FirstOrDefault(p => p.Value == presetValue);
            // The collection may have been rebuilt; raise regardless of SetField change detection.
            OnPropertyChanged(nameof(SelectedPreset));
        }
    }

    private void SaveSettings()
    {
        if (_selectedPreset is not null)
        {
            Settings.Parameters[PresetValueParameterName] = _selectedPreset.Value;
        }
        else
        {
            // Clearing the selection removes the key, which makes the action's Execute return
            // without selecting anything.
            Settings.Parameters.Remove(PresetValueParameterName);
        }
        RaiseSettingsChanged();
    }
}

/// <summary>
/// Display wrapper that copies a preset's name and value; the active flag is not carried over.
/// </summary>
internal class DiracPresetItem(DiracPreset preset)
{
    public string Name { get; } = preset.Name;
    public string Value { get; } = preset.Value;
    public string DisplayName => Name;
}
