/*
 * Starts playback on one component of the running scene. Execute resolves the component id through
 * GetAudioComponentId, which throws when it is absent. It then finds the component in the scene
 * context, asks the resolver for its playback control capability and calls Play. Only the
 * component id is read, and an unknown component or missing capability turns the action into a
 * no-op.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that starts playback on a music player device
    /// </summary>
    internal class StartPlaybackSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";

        public StartPlaybackSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "StartPlaybackSceneAction";

        public string DisplayName => "Start Playback";

        public string Description => "Start playback on the music player when the scene is activated";

        public string Category => "Music Player";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            var audioComponentId = GetAudioComponentId(actionSettings);
            // A component outside this scene's context ends the action without failing.
            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            // Play is called with no track or source argument, so what plays is left to the
            // component.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.Play();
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
            throw new InvalidOperationException("AudioComponentId parameter is required for StartPlaybackSceneAction.");
        }
    }
}
