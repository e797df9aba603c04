/*
 * Routes a music player in the running scene to a chosen playback device. Execute resolves the
 * component id through GetAudioComponentId, which throws when it is missing, and then reads
 * PlaybackDeviceId. It looks the component up in the scene context, fetches its
 * playback-device-selection capability from the resolver and passes the device id through
 * unchanged. A missing device id, an unknown component or a missing capability each end the action
 * without error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that activates a specific playback/output device on a music player.
    /// </summary>
    internal class SelectPlaybackDeviceSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";
        public const string PlaybackDeviceIdParameterName = "PlaybackDeviceId";

        public SelectPlaybackDeviceSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "SelectPlaybackDeviceSceneAction";

        public string DisplayName => "Select Playback Device";

        public string Description => "Route audio to a specific playback device on the music player when the scene is activated";

        public string Category => "Music Player";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // This is resolved before anything else, so a setting lacking AudioComponentId fails
            // with an exception instead of being silently skipped.
            var audioComponentId = GetAudioComponentId(actionSettings);

            // The device id stays a string and is not checked here; whether it names a real device
            // is left to the capability.
            if (!actionSettings.Parameters.TryGetValue(PlaybackDeviceIdParameterName, out var playbackDeviceId))
            {
                return;
            }

            // Only components present in context.Components can be routed, and any other id ends
            // the action.
            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackDeviceSelectionCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.SetActivePlaybackDevice(playbackDeviceId);
        }

        /// <summary>
        /// Throws InvalidOperationException when AudioComponentId is absent, so callers never get a
        /// missing id back.
        /// </summary>
        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for SelectPlaybackDeviceSceneAction.");
        }
    }
}
