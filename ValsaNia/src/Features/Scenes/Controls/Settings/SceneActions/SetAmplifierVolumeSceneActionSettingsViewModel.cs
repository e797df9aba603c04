/*
 * Backs the settings editor for a scene action that sets an amplifier volume in decibels on a
 * stored audio component. The volume is kept as a double and saved in the settings dictionary as
 * invariant-culture text with one decimal. A saved volume is restored at construction. Otherwise
 * an unawaited read of the component's current volume seeds the value and saves it, and the -30 dB
 * default remains if that read cannot happen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

internal class SetAmplifierVolumeSceneActionSettingsViewModel : SceneActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string VolumeDbParameterName = "VolumeDb";

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    private CompactAudioComponentItem? _audioComponent;
    /// <summary>
    /// This default is used until a saved value or a value read from the device replaces it.
    /// </summary>
    private double _volumeDb = -30.0;

    public SetAmplifierVolumeSceneActionSettingsViewModel(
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

        // When the key is stored, the device is not queried, even if the stored text then fails to
        // parse and the default remains.
        if (Settings.Parameters.ContainsKey(VolumeDbParameterName))
        {
            RestoreSettings();
        }
        else
        {
            _ = SeedCurrentVolumeAsync();
        }
    }

    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    public double VolumeDb
    {
        get => _volumeDb;
        set
        {
            // The name passed is "VolumeDb", the same as nameof(VolumeDb). The derived text is
            // refreshed and the value saved only when SetField returns true.
            if (SetField(ref _volumeDb, value, VolumeDbParameterName))
            {
                OnPropertyChanged(nameof(VolumeDbText));
                SaveSettings();
            }
        }
    }

    /// <summary>
    /// For example, -12.34 is shown as "-12.3 dB", formatted with the current culture.
    /// </summary>
    public string VolumeDbText => $"{_volumeDb:F1} dB";

    private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        // Any exception in this block is swallowed, leaving AudioComponent null.
        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            var compactItem = new CompactAudioComponentItem(registration);

            // Update with current status
            var component = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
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

    private async Task SeedCurrentVolumeAsync()
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
        // Without a stored id, an active connected component or a volume capability, the default
        // stays and nothing is saved.
        if (component == null || component.Status != AudioComponentStatus.Connected)
        {
            return;
        }

        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
        var volumeControlCapability = capabilities.FindCapability<Contracts.Features.AudioComponents.Capabilities.VolumeControl.IVolumeControlCapability>();

        if (volumeControlCapability == null)
        {
            return;
        }

        try
        {
            var volume = await volumeControlCapability.GetVolume();
            if (volume != null)
            {
                // The field is set directly and both properties are notified by hand. The seeded
                // value is then saved, so the action holds it without any user input.
                _volumeDb = volume.Decibel;
                OnPropertyChanged(nameof(VolumeDb));
                OnPropertyChanged(nameof(VolumeDbText));
                SaveSettings();
            }
        }
        catch
        {
            // If reading fails, leave the default and let the user pick a value.
        }
    }

    private void RestoreSettings()
    {
        if (Settings.Parameters.TryGetValue(VolumeDbParameterName, out var volumeStr))
        {
            // Parsing uses the invariant culture to match SaveSettings; unparsable text keeps the
            // default.
            if (double.TryParse(volumeStr, CultureInfo.InvariantCulture, out var volume))
            {
                _volumeDb = volume;
                OnPropertyChanged(nameof(VolumeDb));
                OnPropertyChanged(nameof(VolumeDbText));
            }
        }
    }

    private void SaveSettings()
    {
        // Rounding to F1 means -12.34 is stored as "-12.3" and restores as -12.3.
        Settings.Parameters[VolumeDbParameterName] = _volumeDb.ToString("F1", CultureInfo.InvariantCulture);
        RaiseSettingsChanged();
    }
}
