/*
 * Skips to the next track on one component of the running scene. Execute takes the component id
 * from GetAudioComponentId, which throws when it is absent. It then finds the component in the
 * scene context, asks the resolver for its playback control capability and calls NextTrack on it.
 * No other parameters are read, and an unknown component or missing capability ends the action
 * without error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that skips to the next track on a music player device
    /// </summary>
    internal class SkipToNextTrackSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";

        public SkipToNextTrackSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "SkipToNextTrackSceneAction";

        public string DisplayName => "Skip to Next Track";

        public string Description => "Skip to the next track on the music player when the scene is activated";

        public string Category => "Music Player";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // An absent AudioComponentId throws InvalidOperationException here, and that is the
            // only exception this method raises itself.
            var audioComponentId = GetAudioComponentId(actionSettings);
            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            // The previous-track, play and stop actions share this playback control capability,
            // and a component without it cannot skip.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.NextTrack();
        }

        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for SkipToNextTrackSceneAction.");
        }
    }
}
