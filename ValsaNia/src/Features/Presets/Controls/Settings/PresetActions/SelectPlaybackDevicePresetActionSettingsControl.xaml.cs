/*
 * Backs a settings editor for a preset action that selects a playback device on one audio
 * component, identified by the id already saved under "AudioComponentId". The constructor builds
 * the AudioComponent item from the registry with its current status. It then starts, without
 * awaiting, a query of the component's playback-device-selection capability. The returned devices
 * fill PlaybackDevices, and the saved "PlaybackDeviceId" is reselected from them. Picking a device
 * stores or removes that id and raises a settings-changed notification. The two boolean properties
 * expose whether the query is running and whether it produced nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions
{
    public partial class SelectPlaybackDevicePresetActionSettingsControl
    {
        public SelectPlaybackDevicePresetActionSettingsControl()
        {
            InitializeComponent();
        }
    }

    internal class SelectPlaybackDevicePresetActionSettingsViewModel : PresetActionSettingsViewModel
    {
        private const string AudioComponentIdParameterName = "AudioComponentId";
        private const string PlaybackDeviceIdParameterName = "PlaybackDeviceId";

        private readonly IAudioComponentManager _audioComponentManager;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

        private CompactAudioComponentItem? _audioComponent;
        private PlaybackDeviceItem? _selectedPlaybackDevice;
        private bool _isLoadingPlaybackDevices;
        private bool _noPlaybackDevicesAvailable;

        public SelectPlaybackDevicePresetActionSettingsViewModel(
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
            // The discarded task lets construction finish before the device query completes, and
            // nothing here awaits it or sees its exceptions.
            _ = LoadPlaybackDevicesAsync();
        }

        public CompactAudioComponentItem? AudioComponent
        {
            get => _audioComponent;
            private set => SetField(ref _audioComponent, value);
        }

        /// <summary>
        /// Stays empty when the component is missing, disconnected or lacks the capability.
        /// </summary>
        public ObservableCollection<PlaybackDeviceItem> PlaybackDevices { get; } = new ObservableCollection<PlaybackDeviceItem>();

        public PlaybackDeviceItem? SelectedPlaybackDevice
        {
            get => _selectedPlaybackDevice;
            set
            {
                if (SetField(ref _selectedPlaybackDevice, value))
                {
                    SaveSettings();
                }
            }
        }

        public bool IsLoadingPlaybackDevices
        {
            get => _isLoadingPlaybackDevices;
            private set => SetField(ref _isLoadingPlaybackDevices, value);
        }

        public bool NoPlaybackDevicesAvailable
        {
            get => _noPlaybackDevicesAvailable;
            private set => SetField(ref _noPlaybackDevicesAvailable, value);
        }

        /// <summary>
        /// Only displays the component. The device list is loaded separately from the manager's
        /// active components.
        /// </summary>
        private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
        {
            // Returns with AudioComponent still null when no component id was saved.
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
                return;

            // The empty catch discards any exception, and AudioComponent keeps its previous value
            // of null.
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

        private async Task LoadPlaybackDevicesAsync()
        {
            // Returning here leaves NoPlaybackDevicesAvailable false, because neither flag has
            // been touched yet.
            if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
                return;

            var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
            // The component must be both active and Connected. Otherwise the query is skipped and
            // the view is told no devices exist.
            if (component is null || component.Status != AudioComponentStatus.Connected)
            {
                NoPlaybackDevicesAvailable = true;
                return;
            }

            var capability = _capabilitiesProvider.GetCapabilitiesFor(component)
                .FindCapability<IPlaybackDeviceSelectionCapability>();

            // No playback-device-selection capability means the same empty outcome as a
            // disconnected component.
            if (capability is null)
            {
                NoPlaybackDevicesAvailable = true;
                return;
            }

            // Raised before the await so the view can show a busy state during the device query.
            IsLoadingPlaybackDevices = true;
            NoPlaybackDevicesAvailable = false;

            try
            {
                var devices = await capability.GetAvailablePlaybackDevices();

                // Cleared first so the list reflects only the devices from this query.
                PlaybackDevices.Clear();
                foreach (var device in devices)
                {
                    PlaybackDevices.Add(new PlaybackDeviceItem(device));
                }

                // Recomputed from the result. For example, zero devices returned sets the flag
                // back to true.
                NoPlaybackDevicesAvailable = PlaybackDevices.Count == 0;
                // Placed after filling the list, since the saved id is looked up in
                // PlaybackDevices.
                RestoreSelection();
            }
            finally
            {
                // The finally block resets the busy flag even if GetAvailablePlaybackDevices
                // throws.
                IsLoadingPlaybackDevices = false;
            }
        }

        private void RestoreSelection()
        {
            if (Settings.Parameters.TryGetValue(PlaybackDeviceIdParameterName, out var savedId))
            {
                // Assigned to the field rather than the property, so a saved device that is no
                // longer offered gives a null selection while its stored id survives.
                _selectedPlaybackDevice = PlaybackDevices.FirstOrDefault(d => d.Id == savedId);
                OnPropertyChanged(nameof(SelectedPlaybackDevice));
            }
        }

        private void SaveSettings()
        {
            if (_selectedPlaybackDevice is not null)
            {
                Settings.Parameters[PlaybackDeviceIdParameterName] = _selectedPlaybackDevice.Id;
            }
            else
            {
                // With nothing selected the device key is dropped; the stored component id is not
                // changed.
                Settings.Parameters.Remove(PlaybackDeviceIdParameterName);
            }

            RaiseSettingsChanged();
        }
    }

    /// <summary>
    /// Copies Id and Name from the PlaybackDeviceInfo once, at construction. DisplayName returns
    /// Name unchanged.
    /// </summary>
    internal class PlaybackDeviceItem
    {
        public PlaybackDeviceItem(PlaybackDeviceInfo device)
        {
            Id = device.Id;
            Name = device.Name;
        }

        public string Id { get; }
        public string Name { get; }
        public string DisplayName => Name;
    }
}
