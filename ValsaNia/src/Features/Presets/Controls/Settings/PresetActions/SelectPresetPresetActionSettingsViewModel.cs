/*
 * Backs the settings editor for a preset action that picks one preset on an audio component. The
 * component id and the preset number are kept as text in the action's settings parameters. The
 * constructor resolves the stored component for display, then starts an unawaited load. That load
 * asks a connected component's preset capability for its list, fills Presets and restores the
 * saved selection from the stored number. Choosing a preset through SelectedPreset writes the
 * number back and raises a settings change, while restoring during load sets the field directly so
 * it does not.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using System;
using Preset = ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets.Preset;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions
{
    class SelectPresetPresetActionSettingsViewModel : PresetActionSettingsViewModel
    {
        /// <summary>
        /// Key under which the settings hold the target component's id; this class only reads it
        /// and never writes it.
        /// </summary>
        private const string AudioComponentIdParameterName = "AudioComponentId";
        /// <summary>
        /// Key for the chosen preset's number, stored as decimal text (preset 7 as "7") and read
        /// back with int.TryParse.
        /// </summary>
        private const string PresetNumberParameterName = "PresetNumber";

        private readonly IAudioComponentManager _audioComponentManager;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        private CompactAudioComponentItem? _audioComponent;
        private PresetItem? _selectedPreset;
        private bool _isLoadingPresets;
        private bool _noPresetsAvailable;

        /// <summary>
        /// Filled only by LoadPresetsAsync, which clears it before adding, so the list holds just
        /// the component's latest answer.
        /// </summary>
        public ObservableCollection<PresetItem> Presets { get; } = new();

        public SelectPresetPresetActionSettingsViewModel(
            IPresetAction PresetAction,
            PresetActionSettings settings,
            IAudioComponentRegistry audioComponentRegistry,
            IAudioComponentManager audioComponentManager,
            IAudioComponentCapabilitiesResolver capabilitiesProvider)
            : base(PresetAction, settings)
        {
            _audioComponentManager = audioComponentManager;
            _capabilitiesProvider = capabilitiesProvider;

            LoadAudioComponent(audioComponentRegistry, audioComponentManager);
            
            // Started without awaiting, so the constructor returns while presets load;
            // IsLoadingPresets and NoPresetsAvailable report progress to the view.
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
                // Saves only when SetField reports a change, so picking the already selected
                // preset does not rewrite the settings or raise a change.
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
        
        /// <summary>
        /// Builds the display item from the registration for the stored id and, if a matching
        /// component is active, copies its live status; any lookup failure is swallowed and leaves
        /// AudioComponent null.
        /// </summary>
        private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry,
                                    IAudioComponentManager audioComponentManager)
        {
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
            {
                return;
            }
                
            try
            {
                var registration = audioComponentRegistry.FindRegistrationById(componentId);
                if (registration == null)
                {
                    return;
                }
                
                var item = new CompactAudioComponentItem(registration);
                
                var activeComponent = audioComponentManager.ActiveComponents
                    .FirstOrDefault(c => c.Id == registration.Id);
                
                if (activeComponent != null)
                {
                    item.UpdateStatus(activeComponent.Status);
                }

                AudioComponent = item;
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Loads only for a component that is active, Connected and exposes a preset capability;
        /// otherwise it flags NoPresetsAvailable and leaves Presets as it is.
        /// </summary>
        private async Task LoadPresetsAsync()
        {
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
            {
                return;
            }
            
            var component = _audioComponentManager.ActiveComponents
                .FirstOrDefault(c => c.Id == componentId);
            
            if (component == null || component.Status != AudioComponentStatus.Connected)
            {
                NoPresetsAvailable = true;
                return;
            }
            
            var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
            var presetCapability = capabilities.FindCapability<IPresetCapability>();
            
            if (presetCapability == null)
            {
                NoPresetsAvailable = true;
                return;
            }
            
            IsLoadingPresets = true;
            NoPresetsAvailable = false;
            
            try
            {
                var presets = await presetCapability.GetPresets();
                
                Presets.Clear();
                
                foreach (var preset in presets)
                {
                    Presets.Add(new PresetItem(preset));
                }
                
                // An empty list from the component also counts as no presets available.
                NoPresetsAvailable = Presets.Count == 0;
                
                // Must run after the list is filled, because the saved number is matched against
                // the loaded items.
                RestoreSelection();
            }
            finally
            {
                // In finally so the loading flag clears even when GetPresets throws.
                IsLoadingPresets = false;
            }
        }
        
        private void RestoreSelection()
        {
            if (Settings.Parameters.TryGetValue(PresetNumberParameterName, out var presetNumberText) &&
                int.TryParse(presetNumberText, out var presetNumber))
            {
                // Assigned to the field rather than the property so restoring does not call
                // SaveSettings; if no loaded preset has the saved number, the selection becomes
                // null while the stored number stays in the settings.
                _selectedPreset = Presets.FirstOrDefault(p => p.Number == presetNumber);
                // Raised by hand because the field was set directly.
                OnPropertyChanged(nameof(SelectedPreset));
            }
        }

        private void SaveSettings()
        {
            // Clearing the selection removes the key instead of storing an empty value.
            if (_selectedPreset != null)
            {
                Settings.Parameters[PresetNumberParameterName] = _selectedPreset.Number.ToString();
            }
            else
            {
                Settings.Parameters.Remove(PresetNumberParameterName);
            }

            RaiseSettingsChanged();
        }
    }
    
    /// <summary>
    /// Read-only display copy of a preset, created for each entry when LoadPresetsAsync fills the
    /// list.
    /// </summary>
    internal class PresetItem
    {
        public PresetItem(Preset preset)
        {
            Number = preset.Number;
            Name = preset.Name;
            ImageUri = preset.Image;
        }
        
        public int Number { get; }
        public string Name { get; }
        public Uri? ImageUri { get; }
        
        /// <summary>
        /// Number and name joined for the list, e.g. preset 3 named Warm shows as "3. Warm".
        /// </summary>
        public string DisplayName => $"{Number}. {Name}";
    }
}
