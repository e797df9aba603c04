/*
 * Moves one component of the running scene back to the previous track. Execute gets the component
 * id through GetAudioComponentId, which throws if it is missing. It then looks the component up in
 * the scene context, resolves its playback control capability and calls PreviousTrack. The
 * component id is the only parameter, and a component absent from the context or lacking the
 * capability is skipped quietly.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that skips to the previous track on a music player device
    /// </summary>
    internal class SkipToPreviousTrackSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";

        public SkipToPreviousTrackSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "SkipToPreviousTrackSceneAction";

        public string DisplayName => "Skip to Previous Track";

        public string Description => "Skip to the previous track on the music player when the scene is activated";

        public string Category => "Music Player";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // A missing AudioComponentId is treated as a broken setting and throws, unlike the
            // later checks, which return quietly.
            var audioComponentId = GetAudioComponentId(actionSettings);
            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            // When the capability lookup returns null, the component has no playback control and
            // nothing is sent.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.PreviousTrack();
        }

        /// <summary>
        /// This is public for IAudioComponentSpecificSceneAction and throws
        /// InvalidOperationException when the id is absent.
        /// </summary>
        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for SkipToPreviousTrackSceneAction.");
        }
    }
}
