/*
 * Backs the settings editor for a scene action that picks a playback device on a stored audio
 * component. The settings dictionary holds the component id and the chosen device id as strings.
 * On construction the view model resolves the component for display. It then starts an unawaited
 * load that queries the component's playback-device capability, fills PlaybackDevices and
 * re-selects the saved device id. A user selection writes the id back and calls
 * RaiseSettingsChanged, but the load restores the selection without that write.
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

internal class SelectPlaybackDeviceSceneActionSettingsViewModel : SceneActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string PlaybackDeviceIdParameterName = "PlaybackDeviceId";

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    private CompactAudioComponentItem? _audioComponent;
    private PlaybackDeviceItem? _selectedPlaybackDevice;
    private bool _isLoadingPlaybackDevices;
    private bool _noPlaybackDevicesAvailable;

    public ObservableCollection<PlaybackDeviceItem> PlaybackDevices { get; } = new();

    public SelectPlaybackDeviceSceneActionSettingsViewModel(
        ISceneAction sceneAction,
        SceneActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
        : base(sceneAction, settings)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;

        // The component display is resolved synchronously, but the device list loads in the
        // background, so the constructor returns before PlaybackDevices is filled.
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        _ = LoadPlaybackDevicesAsync();
    }

    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    public PlaybackDeviceItem? SelectedPlaybackDevice
    {
        get => _selectedPlaybackDevice;
        set
        {
            // SaveSettings runs only when SetField returns true.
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

    private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
    {
        // With no stored component id, AudioComponent stays null.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        // Any exception thrown in this block is swallowed, not only a failed lookup, and
        // AudioComponent stays null.
        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            var compactItem = new CompactAudioComponentItem(registration);

            // Update with current status
            var component = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
            // A component that is not in ActiveComponents keeps whatever status the item starts
            // with.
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

    private async Task LoadPlaybackDevicesAsync()
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
        // A missing or disconnected component, or one without the capability below, shows the
        // empty state and never enters the loading state.
        if (component == null || component.Status != AudioComponentStatus.Connected)
        {
            NoPlaybackDevicesAvailable = true;
            return;
        }

        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
        var playbackDeviceSelectionCapability = capabilities.FindCapability<Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection.IPlaybackDeviceSelectionCapability>();

        if (playbackDeviceSelectionCapability == null)
        {
            NoPlaybackDevicesAvailable = true;
            return;
        }

        IsLoadingPlaybackDevices = true;
        NoPlaybackDevicesAvailable = false;

        // The finally clears the loading flag even when the device query throws.
        try
        {
            var availableDevices = await playbackDeviceSelectionCapability.GetAvailablePlaybackDevices();

            PlaybackDevices.Clear();
            foreach (var device in availableDevices)
            {
                PlaybackDevices.Add(new PlaybackDeviceItem(device));
            }

            // A query that returns zero devices switches back to the empty state.
            NoPlaybackDevicesAvailable = PlaybackDevices.Count == 0;

            // Restore saved selection
            RestoreSelection();
        }
        finally
        {
            IsLoadingPlaybackDevices = false;
        }
    }

    private void RestoreSelection()
    {
        if (Settings.Parameters.TryGetValue(PlaybackDeviceIdParameterName, out var savedId))
        {
            // The backing field is set directly so SaveSettings is not called. A saved id that is
            // no longer offered yields a null selection, while the stored id stays in the
            // dictionary.
            _selectedPlaybackDevice = PlaybackDevices.FirstOrDefault(d => d.Id == savedId);
            OnPropertyChanged(nameof(SelectedPlaybackDevice));
        }
    }

    private void SaveSettings()
    {
        // Clearing the selection removes the stored device id rather than storing an empty value.
        if (_selectedPlaybackDevice != null)
        {
            Settings.Parameters[PlaybackDeviceIdParameterName] = _selectedPlaybackDevice.Id;
        }
        else
        {
            Settings.Parameters.Remove(PlaybackDeviceIdParameterName);
        }
        RaiseSettingsChanged();
    }
}

internal class PlaybackDeviceItem
{
    public PlaybackDeviceItem(Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection.PlaybackDeviceInfo device)
    {
        Id = device.Id;
        Name = device.Name;
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>
    /// DisplayName mirrors Name unchanged.
    /// </summary>
    public string DisplayName => Name;
}
