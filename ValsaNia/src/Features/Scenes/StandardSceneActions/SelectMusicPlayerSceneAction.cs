/*
 * Switches the app to the music player named by the AudioComponentId parameter when a scene runs.
 * It passes that id to the controller DI resolves under the MusicPlayer key, and a scene with no
 * id leaves the selection unchanged.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that switches to a specific music player
    /// </summary>
    internal class SelectMusicPlayerSceneAction : ISceneAction
    {
        /// <summary>
        /// This is the keyed DI service for AudioComponentType.MusicPlayer, chosen by the attribute
        /// on the constructor parameter.
        /// </summary>
        private readonly IAudioComponentController musicPlayerController;

        public const string AudioComponentIdParameterName = "AudioComponentId";

        public SelectMusicPlayerSceneAction([FromKeyedServices(AudioComponentType.MusicPlayer)] IAudioComponentController musicPlayerController)
        {
            this.musicPlayerController = musicPlayerController;
        }

        public string Id => "SelectMusicPlayerSceneAction";

        public string DisplayName => "Select Music Player";

        public string Description => "Switch to a specific music player when the scene is activated";

        public string Category => "General";

        public Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // Without an id there is nothing to attach to, so the action completes at once instead
            // of throwing.
            if (!actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var musicPlayerId))
            {
                return Task.CompletedTask;
            }

            // The controller's task is returned unawaited, so its completion and any failure reach
            // the caller directly.
            return musicPlayerController.AttachToComponent(musicPlayerId);
        }
    }
}
