/*
 * Backs the settings editor for a preset action that sets an amplifier to a volume in decibels.
 * The component id and the volume are kept as text in the action's settings parameters. If a
 * volume is already stored, the constructor restores it. Otherwise it starts an unawaited read of
 * the connected component's current volume and saves that as the starting value. Edits through
 * VolumeDb save the value and raise a settings change, while restoring sets the field directly and
 * only notifies the view.
 */
using System.Globalization;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

class SetAmplifierVolumePresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";
    private const string VolumeDbParameterName = "VolumeDb";

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    private CompactAudioComponentItem? _audioComponent;
    /// <summary>
    /// Fallback shown and kept when no volume is stored and none can be read from the component.
    /// </summary>
    private double _volumeDb = -30.0;

    public SetAmplifierVolumePresetActionSettingsViewModel(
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

        // Checks only that the key exists; a stored value that fails to parse keeps the -30.0
        // default and skips seeding.
        if (Settings.Parameters.ContainsKey(VolumeDbParameterName))
        {
            RestoreSettings();
        }
        else
        {
            // Not awaited, so the view may show -30.0 until the component's reply arrives and
            // replaces it.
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
            if (SetField(ref _volumeDb, value))
            {
                // VolumeDbText is computed from _volumeDb, so the view must be told it changed as
                // well.
                OnPropertyChanged(nameof(VolumeDbText));

                SaveSettings();
            }
        }
    }

    /// <summary>
    /// One decimal in the current culture, e.g. -7 shows as "-7.0 dB".
    /// </summary>
    public string VolumeDbText => $"{_volumeDb:F1} dB";

    /// <summary>
    /// Same lookup as the preset-selection view model: registration by stored id, live status from
    /// the matching active component, and any failure leaves AudioComponent unset.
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
    /// Returns quietly when there is no stored id or the component is missing, not Connected or
    /// lacks volume control. It also returns quietly when the read yields null or throws, and in
    /// every such case the default stays in place.
    /// </summary>
    private async Task SeedCurrentVolumeAsync()
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
        {
            return;
        }

        var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);

        if (component == null || component.Status != AudioComponentStatus.Connected)
        {
            return;
        }

        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
        var volumeCapability = capabilities.FindCapability<IVolumeControlCapability>();

        if (volumeCapability == null)
        {
            return;
        }

        try
        {
            var currentVolume = await volumeCapability.GetVolume();

            if (currentVolume != null)
            {
                // Set through the field, so the explicit SaveSettings below is what writes the
                // VolumeDb key; a view model built on these settings afterwards restores instead
                // of seeding.
                _volumeDb = currentVolume.Decibel;

                OnPropertyChanged(nameof(VolumeDb));
                
                OnPropertyChanged(nameof(VolumeDbText));

                SaveSettings();
            }
        }
        catch
        {
            // Ignore
        }
    }

    private void RestoreSettings()
    {
        if (Settings.Parameters.TryGetValue(VolumeDbParameterName, out var volumeText) &&
            double.TryParse(volumeText, CultureInfo.InvariantCulture, out var volume))
        {
            // Field set directly so restoring neither writes back nor raises a settings change.
            _volumeDb = volume;

            OnPropertyChanged(nameof(VolumeDb));
            
            OnPropertyChanged(nameof(VolumeDbText));
        }
    }

    private void SaveSettings()
    {
        // Stored with invariant culture and one decimal, e.g. -12.34 becomes "-12.3", so
        // RestoreSettings parses it the same way under any locale; precision beyond one decimal is
        // dropped.
        Settings.Parameters[VolumeDbParameterName] = _volumeDb.ToString("F1", CultureInfo.InvariantCulture);

        RaiseSettingsChanged();
    }
}
