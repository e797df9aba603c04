/*
 * Backs the settings editor for a preset action that turns Dirac on or off for one audio
 * component. Construction reads the stored component id to build a display item, then restores the
 * mode from the stored parameters. Changing IsEnabled writes the mode back and raises a settings
 * change, while the component itself is only shown and never changed here.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions
{
    internal class SetDiracEnabledPresetActionSettingsViewModel : PresetActionSettingsViewModel
    {
        private const string AudioComponentIdParameterName = "AudioComponentId";
        private const string ModeParameterName = "Mode";

        private CompactAudioComponentItem? _audioComponent;
        private bool _isEnabled;

        public SetDiracEnabledPresetActionSettingsViewModel(IPresetAction presetAction, PresetActionSettings settings, IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
            : base(presetAction, settings)
        {
            // Loading runs before restoring, and neither step saves, so opening the editor leaves
            // the stored settings as they were.
            LoadAudioComponent(audioComponentRegistry, audioComponentManager);
            RestoreSelection();
        }

        public CompactAudioComponentItem? AudioComponent
        {
            get => _audioComponent;
            private set => SetField(ref _audioComponent, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (SetField(ref _isEnabled, value))
                {
                    SaveSettings();
                }
            }
        }

        private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
        {
            // Without a stored id, AudioComponent stays null.
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return;
            }

            // A failing lookup leaves AudioComponent null instead of failing construction.
            try
            {
                var registration = audioComponentRegistry.FindRegistrationById(audioComponentId);
                if (registration == null)
                {
                    return;
                }

                var item = new CompactAudioComponentItem(registration);
                // Status is copied only when the registered component is currently active;
                // otherwise the item keeps its initial status.
                var component = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
                if (component != null)
                {
                    item.UpdateStatus(component.Status);
                }

                AudioComponent = item;
            }
            catch
            {
            }
        }

        private void RestoreSelection()
        {
            if (Settings.Parameters.TryGetValue(ModeParameterName, out var mode))
            {
                // Only "Enable", in any letter case, counts as enabled; any other stored text,
                // such as "Disable" or "on", gives false.
                _isEnabled = string.Equals(mode, "Enable", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // A missing mode defaults to enabled.
                _isEnabled = true;
            }

            // The field is set directly so that SaveSettings is not triggered, and bindings are
            // then told to re-read it.
            OnPropertyChanged(nameof(IsEnabled));
        }

        private void SaveSettings()
        {
            // Writes the exact spellings "Enable" or "Disable", so a stored "enable" becomes
            // "Enable" after the next change.
            Settings.Parameters[ModeParameterName] = _isEnabled
                ? "Enable"
                : "Disable";

            RaiseSettingsChanged();
        }
    }
}
