/*
 * Flips the mute state of one component in the running scene. Execute gets the component id from
 * GetAudioComponentId, which throws if it is absent. It then finds the component in the scene
 * context, resolves its volume control capability and calls ToggleMute. Because it toggles rather
 * than sets, the result depends on the current state: a muted component is unmuted and an unmuted
 * one is muted.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that toggles the mute state of an audio component
    /// </summary>
    internal class ToggleMuteSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";

        public ToggleMuteSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "ToggleMuteSceneAction";

        public string DisplayName => "Toggle Mute";

        public string Description => "Toggle the mute state of the amplifier when the scene is activated";

        public string Category => "Amplifier";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            var amplifierId = GetAudioComponentId(actionSettings);
            // A component outside this scene's context ends the action with no error.
            if (!context.Components.TryGetValue(amplifierId, out var component))
            {
                return;
            }
            // Mute is reached through the volume control capability, so without it there is
            // nothing to toggle.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IVolumeControlCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.ToggleMute();
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning a missing id.
        /// </summary>
        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for ToggleMuteSceneAction.");
        }
    }
}
