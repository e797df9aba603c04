/*
 * Backs a settings editor where the user picks one registered audio component of a single type for
 * a preset action, and stores its id in the action's parameters under "AudioComponentId". The view
 * model fills AudioComponents from the registry, sorted by display name, and gives each item the
 * live status of the matching active component. It then restores the saved choice. Changing
 * SelectedAudioComponent writes or removes the parameter and raises a settings-changed
 * notification. RefreshAudioComponents rebuilds the list and reselects by id without writing
 * settings.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions
{
    public partial class SelectAudioComponentPresetActionSettingsControl
    {
        public SelectAudioComponentPresetActionSettingsControl()
        {
            InitializeComponent();
        }
    }

    internal class SelectAudioComponentPresetActionSettingsViewModel : PresetActionSettingsViewModel
    {
        private const string AudioComponentIdParameterName = "AudioComponentId";

        private readonly IAudioComponentRegistry _audioComponentRegistry;
        private readonly IAudioComponentManager _audioComponentManager;
        private readonly AudioComponentType _audioComponentType;

        private CompactAudioComponentItem? _selectedAudioComponent;

        public SelectAudioComponentPresetActionSettingsViewModel(
            IPresetAction PresetAction,
            PresetActionSettings settings,
            AudioComponentType audioComponentType,
            IAudioComponentRegistry audioComponentRegistry,
            IAudioComponentManager audioComponentManager)
            : base(PresetAction, settings)
        {
            _audioComponentRegistry = audioComponentRegistry;
            _audioComponentManager = audioComponentManager;
            _audioComponentType = audioComponentType;

            // Any type other than MusicPlayer gets the label "Amplifier".
            Label = audioComponentType == AudioComponentType.MusicPlayer ? "Music Player" : "Amplifier";

            // The list must be filled before RestoreSelection runs, because that method searches
            // it for the saved id.
            LoadAudioComponents();
            RestoreSelection();
        }

        public string Label { get; }

        public ObservableCollection<CompactAudioComponentItem> AudioComponents { get; } = new ObservableCollection<CompactAudioComponentItem>();

        public CompactAudioComponentItem? SelectedAudioComponent
        {
            get => _selectedAudioComponent;
            set
            {
                // Saving runs only when SetField reports a changed value, so assigning the same
                // item again writes nothing.
                if (SetField(ref _selectedAudioComponent, value))
                {
                    SaveSelection();
                }
            }
        }

        /// <summary>
        /// This method appends without clearing. A registration with no matching active component
        /// keeps the status its item was built with.
        /// </summary>
        private void LoadAudioComponents()
        {
            var registrations = _audioComponentRegistry.GetAllRegistrations(_audioComponentType)
                .OrderBy(r => r.DisplayName);

            var activeComponents = _audioComponentManager.ActiveComponents;

            foreach (var registration in registrations)
            {
                var item = new CompactAudioComponentItem(registration);

                var activeComponent = activeComponents.FirstOrDefault(c => c.Id == registration.Id);
                if (activeComponent is not null)
                {
                    item.UpdateStatus(activeComponent.Status);
                }

                AudioComponents.Add(item);
            }
        }

        internal void RefreshAudioComponents()
        {
            // The current in-memory choice takes priority, and the saved parameter is used only
            // when nothing is selected.
            var previouslySelectedId = _selectedAudioComponent?.Id;

            if (previouslySelectedId is null && Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var savedId))
            {
                previouslySelectedId = savedId;
            }

            AudioComponents.Clear();
            LoadAudioComponents();

            // Assigned through the field so the setter's save does not run. An id that is missing
            // from the reloaded list gives no selection but leaves the stored parameter in place.
            _selectedAudioComponent = previouslySelectedId is not null
                ? AudioComponents.FirstOrDefault(component => component.Id == previouslySelectedId)
                : null;

            // Tells bindings about the reselected item, since the field was set directly.
            OnPropertyChanged(nameof(SelectedAudioComponent));
        }

        private void RestoreSelection()
        {
            if (Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var savedId))
            {
                // Set through the field so construction neither rewrites the settings nor raises a
                // change. A saved id that is no longer registered leaves the selection null.
                _selectedAudioComponent = AudioComponents.FirstOrDefault(a => a.Id == savedId);
                OnPropertyChanged(nameof(SelectedAudioComponent));
            }
        }

        private void SaveSelection()
        {
            if (_selectedAudioComponent is not null)
            {
                Settings.Parameters[AudioComponentIdParameterName] = _selectedAudioComponent.Id;
            }
            else
            {
                // Clearing the selection removes the key rather than keeping a stale id.
                Settings.Parameters.Remove(AudioComponentIdParameterName);
            }

            RaiseSettingsChanged();
        }
    }
}
