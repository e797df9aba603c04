/*
 * Switches the app to the amplifier named by the AudioComponentId parameter when a scene runs. It
 * does this by handing that id to the controller that DI resolves under the Amplifier key. Unlike
 * the component-specific actions, a missing id is not treated as an error here.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that switches to a specific amplifier
    /// </summary>
    internal class SelectAmplifierSceneAction : ISceneAction
    {
        /// <summary>
        /// DI resolves this through the keyed registration for AudioComponentType.Amplifier, which
        /// the attribute on the constructor parameter selects.
        /// </summary>
        private readonly IAudioComponentController amplifierController;

        public const string AudioComponentIdParameterName = "AudioComponentId";

        public SelectAmplifierSceneAction([FromKeyedServices(AudioComponentType.Amplifier)] IAudioComponentController amplifierController)
        {
            this.amplifierController = amplifierController;
        }

        public string Id => "SelectAmplifierSceneAction";

        public string DisplayName => "Select Amplifier";

        public string Description => "Switch to a specific amplifier when the scene is activated";

        public string Category => "General";

        public Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // A scene saved without an amplifier id does nothing and completes at once instead of
            // throwing.
            if (!actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var amplifierId))
            {
                return Task.CompletedTask;
            }

            // The controller's task is returned unawaited, so the caller awaits the attach and
            // sees any failure from it.
            return amplifierController.AttachToComponent(amplifierId);
        }
    }
}
