/*
 * Backs a settings editor for a preset action that selects an input source on one audio component,
 * whose id must already be stored under "AudioComponentId". Construction first shows that
 * component from the registry with its live status. It then starts an unawaited load that asks the
 * component's input-selection capability for its sources. Once the list arrives, the saved
 * "InputSourceId" is matched against it. Choosing another source writes or removes that parameter
 * and raises a settings-changed notification. IsLoadingInputSources and NoInputSourcesAvailable
 * report the progress and outcome of the load to the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions
{
    public partial class SelectInputSourcePresetActionSettingsControl
    {
        public SelectInputSourcePresetActionSettingsControl()
        {
            InitializeComponent();
        }
    }

    internal class SelectInputSourcePresetActionSettingsViewModel : PresetActionSettingsViewModel
    {
        private const string AudioComponentIdParameterName = "AudioComponentId";
        private const string InputSourceIdParameterName = "InputSourceId";

        private readonly IAudioComponentManager _audioComponentManager;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        private CompactAudioComponentItem? _audioComponent;
        private InputSourceItem? _selectedInputSource;
        private bool _isLoadingInputSources;
        private bool _noInputSourcesAvailable;

        public SelectInputSourcePresetActionSettingsViewModel(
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
            // The task is discarded, so the constructor returns before sources arrive, and
            // exceptions from the load are not observed here.
            _ = LoadInputSourcesAsync();
        }

        public CompactAudioComponentItem? AudioComponent
        {
            get => _audioComponent;
            private set => SetField(ref _audioComponent, value);
        }

        public ObservableCollection<InputSourceItem> InputSources { get; } = new ObservableCollection<InputSourceItem>();

        public InputSourceItem? SelectedInputSource
        {
            get => _selectedInputSource;
            set
            {
                if (SetField(ref _selectedInputSource, value))
                {
                    SaveSettings();
                }
            }
        }

        public bool IsLoadingInputSources
        {
            get => _isLoadingInputSources;
            private set => SetField(ref _isLoadingInputSources, value);
        }

        public bool NoInputSourcesAvailable
        {
            get => _noInputSourcesAvailable;
            private set => SetField(ref _noInputSourcesAvailable, value);
        }

        private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
        {
            // Without a saved component id, AudioComponent stays null.
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
                return;

            // Any exception from the lookup or from building the item is swallowed, which leaves
            // AudioComponent unset.
            try
            {
                var registration = audioComponentRegistry.FindRegistrationById(componentId);
                if (registration is null)
                    return;

                var item = new CompactAudioComponentItem(registration);
                var activeComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
                if (activeComponent is not null)
                    item.UpdateStatus(activeComponent.Status);

                AudioComponent = item;
            }
            catch
            {
            }
        }

        private async Task LoadInputSourcesAsync()
        {
            // With no saved component id the method returns before setting either flag, so
            // NoInputSourcesAvailable stays false.
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
                return;

            var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
            // A component that is not among the active ones, or is active but not Connected,
            // cannot be queried, so the view is told nothing is available.
            if (component is null || component.Status != AudioComponentStatus.Connected)
            {
                NoInputSourcesAvailable = true;
                return;
            }

            var capability = _capabilitiesProvider.GetCapabilitiesFor(component)
                .FindCapability<IInputSelectionCapability>();

            // A component without the input-selection capability is handled the same way as a
            // disconnected one.
            if (capability is null)
            {
                NoInputSourcesAvailable = true;
                return;
            }

            // Both flags are set before the await so the view can show progress while the call
            // runs.
            IsLoadingInputSources = true;
            NoInputSourcesAvailable = false;

            try
            {
                var sources = await capability.GetInputSources();

                // Cleared before refilling so the collection holds only this result.
                InputSources.Clear();
                foreach (var source in sources)
                {
                    InputSources.Add(new InputSourceItem(source));
                }

                // A result with zero sources sets the flag back to true.
                NoInputSourcesAvailable = InputSources.Count == 0;
                // Must come after the list is filled, because the lookup searches InputSources.
                RestoreSelection();
            }
            finally
            {
                // Runs even when GetInputSources throws, so the loading flag is not left true.
                IsLoadingInputSources = false;
            }
        }

        private void RestoreSelection()
        {
            if (Settings.Parameters.TryGetValue(InputSourceIdParameterName, out var savedId))
            {
                // Written through the field, so a saved id absent from the list clears the
                // selection without the setter removing the stored parameter.
                _selectedInputSource = InputSources.FirstOrDefault(s => s.Id == savedId);
                OnPropertyChanged(nameof(SelectedInputSource));
            }
        }

        private void SaveSettings()
        {
            if (_selectedInputSource is not null)
            {
                Settings.Parameters[InputSourceIdParameterName] = _selectedInputSource.Id;
            }
            else
            {
                // A null selection removes only the source key; the component id parameter is left
                // untouched.
                Settings.Parameters.Remove(InputSourceIdParameterName);
            }

            RaiseSettingsChanged();
        }
    }

    /// <summary>
    /// Copies Id and Name from the AmpSource at construction. DisplayName just returns Name.
    /// </summary>
    internal class InputSourceItem
    {
        public InputSourceItem(AmpSource source)
        {
            Id = source.Id;
            Name = source.Name;
        }

        public string Id { get; }
        public string Name { get; }
        public string DisplayName => Name;
    }
}
