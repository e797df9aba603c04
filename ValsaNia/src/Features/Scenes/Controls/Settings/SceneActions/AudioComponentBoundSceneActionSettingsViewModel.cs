/*
 * Builds a read-only view of the audio component that a scene action's settings point to. At
 * construction it reads the component id from the settings parameters, looks up the registration
 * and wraps it in a CompactAudioComponentItem. When the manager lists that component as active, it
 * copies the live status onto the item. The result is exposed through AudioComponent, which stays
 * null when no id is stored or the lookup throws.
 */
using System.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls.AudioComponents;

namespace ValsaNia.Features.Scenes.Controls.Settings.SceneActions;

internal class AudioComponentBoundSceneActionSettingsViewModel : SceneActionSettingsViewModel
{
    /// <summary>
    /// Key under which the component id is kept in the settings parameters; the other scene action
    /// view models here read and write the same key.
    /// </summary>
    private const string AudioComponentIdParameterName = "AudioComponentId";

    private CompactAudioComponentItem? _audioComponent;

    public CompactAudioComponentItem? AudioComponent
    {
        get => _audioComponent;
        private set => SetField(ref _audioComponent, value);
    }

    public AudioComponentBoundSceneActionSettingsViewModel(
        ISceneAction sceneAction,
        SceneActionSettings settings,
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
        : base(sceneAction, settings)
    {
        LoadAudioComponent(audioComponentRegistry, audioComponentManager);
    }

    private void LoadAudioComponent(
        IAudioComponentRegistry audioComponentRegistry,
        IAudioComponentManager audioComponentManager)
    {
        // With no stored id nothing is loaded and AudioComponent keeps its null default.
        if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
            return;

        // Any exception thrown while looking up or wrapping the component is swallowed, so the
        // constructor does not fail and AudioComponent stays null.
        try
        {
            var registration = audioComponentRegistry.FindRegistrationById(componentId);
            var item = new CompactAudioComponentItem(registration);

            // Restore current status if the component is active
            var activeComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
            if (activeComponent is not null)
            {
                item.UpdateStatus(activeComponent.Status);
            }

            // Assigned only after the status copy, so bindings never see an item whose status has
            // not yet been restored.
            AudioComponent = item;
        }
        catch
        {
            // Component could not be loaded — leave as placeholder
        }
    }
}
