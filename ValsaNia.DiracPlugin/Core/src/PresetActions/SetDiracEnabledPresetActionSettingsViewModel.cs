/*
 * Editor state for the enable/disable Dirac preset action. It shows the stored target device and a
 * single enabled toggle that writes back to the action's parameters. The constructor loads the
 * device from the registry and restores the toggle before any user edit. Each later toggle change
 * saves immediately and raises the settings-changed event.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.Presentation.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

internal class SetDiracEnabledPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    const string AudioComponentIdParameterName = "AudioComponentId";
    const string ModeParameterName = "Mode";

    private ComparisonDeviceViewModel? _audioComponent;
    private bool _isEnabled;

    public SetDiracEnabledPresetActionSettingsViewModel(
        IPresetAction presetAction,
        PresetActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
        : base(presetAction, settings)
    {
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
        RestoreSelection();
    }

    public ComparisonDeviceViewModel? AudioComponent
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
                SaveSettings();
        }
    }

    private void LoadAudioComponent(
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        // Without a stored component id, AudioComponent stays null.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? id))
            return;

        try
        {
            AudioComponentRegistration? registration = audioComponentRegistry.FindRegistrationById(id);
            if (registration == null)
                return;

            // The device is built from the registration only, so its ConnectionText stays "No
            // device selected" because Component is null. Status is still copied from an active
            // component with the same id.
            var device = new ComparisonDeviceViewModel("Amplifier", null, registration);
            IAudioComponent? activeComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
            if (activeComponent != null)
                device.UpdateStatus(activeComponent.Status);

            AudioComponent = device;
        }
        catch
        {
        }
    }

    private void RestoreSelection()
    {
        // Only Enable (compared case-insensitively) turns the toggle on. A missing Mode defaults
        // to on, matching the action's own default.
        if (Settings.Parameters.TryGetValue(ModeParameterName, out string? mode))
            _isEnabled = string.Equals(mode, SetDiracEnabledPresetAction.ModeEnable, StringComparison.OrdinalIgnoreCase);
        else
            _isEnabled = true;

        // The backing field is set directly so restoring does not trigger SaveSettings. This
        // notification updates bindings instead.
        OnPropertyChanged(nameof(IsEnabled));
    }

    private void SaveSettings()
    {
        // Writes the parameter on every actual change, so the stored Mode always reflects the
        // toggle after the first edit.
        Settings.Parameters[ModeParameterName] = _isEnabled
            ? SetDiracEnabledPresetAction.ModeEnable
            : SetDiracEnabledPresetAction.ModeDisable;
        RaiseSettingsChanged();
    }
}
