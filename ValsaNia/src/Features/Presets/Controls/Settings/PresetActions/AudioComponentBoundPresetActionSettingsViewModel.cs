/*
 * Settings view model for a preset action bound to one audio component. When constructed, it reads
 * the component id from the settings parameters, finds that id's registration and exposes a
 * compact item for it. The item carries live status when a matching component is currently active.
 * A missing id, an unknown registration or any exception leaves AudioComponent unset.
 */
using System.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

internal class AudioComponentBoundPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    private const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// This stays null whenever loading finds nothing or throws, despite the null-forgiving
    /// initializer, so consumers of AudioComponent must tolerate null.
    /// </summary>
    private CompactAudioComponentItem _audioComponent = null!;

    public AudioComponentBoundPresetActionSettingsViewModel(
        IPresetAction PresetAction,
        PresetActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
        : base(PresetAction, settings)
    {
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
    }

    public CompactAudioComponentItem AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    private void LoadAudioComponent(
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? audioComponentId))
        {
            return;
        }

        try
        {
            AudioComponentRegistration? registration = audioComponentRegistry.FindRegistrationById(audioComponentId);

            if (registration is null)
            {
                return;
            }

            CompactAudioComponentItem item = new(registration);
            // Status is copied only from an active component whose id matches the registration;
            // for an inactive component, UpdateStatus is never called.
            IAudioComponent? audioComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);

            if (audioComponent is not null)
            {
                item.UpdateStatus(audioComponent.Status);
            }

            // The item is assigned only after it is fully built, so the property is set once with
            // its final status.
            AudioComponent = item;
        }
        catch
        {
            // Ignore errors when getting audio component
        }
    }
}
