/*
 * Starts a numbered preset on one component of the running scene, under the Amplifier category.
 * Execute takes the component id from GetAudioComponentId, which throws if it is absent, and
 * parses PresetNumber to an int. It then finds the component in the scene context and calls
 * StartPreset on its preset capability. Bad or absent parameters, unknown components and a missing
 * capability all end the action quietly.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that selects a specific preset on an audio component.
    /// </summary>
    internal class SelectPresetSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";
        public const string PresetNumberParameterName = "PresetNumber";

        public SelectPresetSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "SelectPresetSceneAction";

        public string DisplayName => "Select Preset";

        public string Description => "Activate a specific preset on the device when the scene is activated";

        public string Category => "Amplifier";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // This is fetched first, so an absent AudioComponentId throws before PresetNumber is
            // checked.
            var audioComponentId = GetAudioComponentId(actionSettings);

            // The value is parsed with the current culture. "12" gives 12 and "-1" gives -1, which
            // is passed on as is, while "", "1.5" or an overflowing value ends the action.
            if (!actionSettings.Parameters.TryGetValue(PresetNumberParameterName, out var presetNumberStr) ||
                !int.TryParse(presetNumberStr, out var presetNumber))
            {
                return;
            }

            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            // The capability comes from the resolver's set for this component, and a null lookup
            // leaves nothing to call.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPresetCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.StartPreset(presetNumber);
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
            throw new InvalidOperationException("AudioComponentId parameter is required for SelectPresetSceneAction.");
        }
    }
}
