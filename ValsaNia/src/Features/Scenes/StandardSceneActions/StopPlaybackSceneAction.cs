/*
 * Stops playback on one component of the running scene. The component id comes from
 * GetAudioComponentId, which throws if it is missing. The component is then looked up in the scene
 * context, its playback control capability is fetched from the resolver and Stop is called on it.
 * Unknown components and components without that capability are skipped without error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that stops playback on a music player device
    /// </summary>
    internal class StopPlaybackSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";

        public StopPlaybackSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "StopPlaybackSceneAction";

        public string DisplayName => "Stop Playback";

        public string Description => "Stop playback on the music player when the scene is activated";

        public string Category => "Music Player";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // This is resolved first, and a missing AudioComponentId is the one case in Execute
            // that throws.
            var audioComponentId = GetAudioComponentId(actionSettings);
            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            // The track-skip and play actions use this same capability type, and null means the
            // component has no playback control.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.Stop();
        }

        /// <summary>
        /// Throws InvalidOperationException when AudioComponentId is absent from the parameters.
        /// </summary>
        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for StopPlaybackSceneAction.");
        }
    }
}
