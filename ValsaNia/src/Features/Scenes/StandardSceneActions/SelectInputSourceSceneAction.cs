/*
 * Sets the active input source of one component in the running scene. Execute reads the component
 * id through GetAudioComponentId, which throws when it is missing. It then looks the component up
 * in the scene context, asks the capabilities resolver for its input-selection capability and
 * passes the InputSourceId parameter to it. A missing input source id, a component absent from the
 * context or a missing capability each end the action quietly.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;
namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that selects a specific input source on an audio component
    /// </summary>
    internal class SelectInputSourceSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";
        public const string InputSourceIdParameterName = "InputSourceId";

        public SelectInputSourceSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "SelectInputSourceSceneAction";

        public string DisplayName => "Select Input Source";

        public string Description => "Switch the amplifier to a specific input source when the scene is activated";

        public string Category => "Amplifier";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // This is read first, so a missing AudioComponentId throws even when InputSourceId is
            // also missing.
            var amplifierId = GetAudioComponentId(actionSettings);
            if (!actionSettings.Parameters.TryGetValue(InputSourceIdParameterName, out var inputSourceId))
            {
                return;
            }
            // The id must match a key in context.Components, and a component outside this scene's
            // context is skipped.
            if (!context.Components.TryGetValue(amplifierId, out var component))
            {
                return;
            }
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IInputSelectionCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.SetActiveInputSourceById(inputSourceId);
        }

        /// <summary>
        /// This is public as part of IAudioComponentSpecificSceneAction. It throws
        /// InvalidOperationException rather than returning null when AudioComponentId is absent, so
        /// callers never receive a missing id.
        /// </summary>
        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for SelectInputSourceSceneAction.");
        }
    }
}
