/*
 * Starts a numbered preset on one component of the running scene. Execute gets the component id
 * through GetAudioComponentId, which throws if it is absent. It then parses PresetNumber as an
 * int, finds the component in the scene context and calls StartPreset on its preset capability.
 * Any later gap ends the action with no error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that selects a specific preset on a music player device.
    /// </summary>
    internal class SelectMusicPlayerPresetSceneAction : IAudioComponentSpecificSceneAction
    {
        private readonly IAudioComponentCapabilitiesResolver capabilitiesProvider;
        public const string AudioComponentIdParameterName = "AudioComponentId";
        public const string PresetNumberParameterName = "PresetNumber";

        public SelectMusicPlayerPresetSceneAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
        {
            this.capabilitiesProvider = capabilitiesProvider;
        }

        public string Id => "SelectMusicPlayerPresetSceneAction";

        public string DisplayName => "Select Preset";

        public string Description => "Activate a specific preset on the music player when the scene is activated";

        public string Category => "Music Player";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // This is taken before the preset check, so a missing AudioComponentId throws even if
            // PresetNumber is also missing.
            var audioComponentId = GetAudioComponentId(actionSettings);

            // Parameters are strings, so the number is parsed with the current culture. "3" gives
            // preset 3, while "3.0", "three" or a value above int.MaxValue fails and the action
            // does nothing.
            if (!actionSettings.Parameters.TryGetValue(PresetNumberParameterName, out var presetNumberStr) ||
                !int.TryParse(presetNumberStr, out var presetNumber))
            {
                return;
            }

            if (!context.Components.TryGetValue(audioComponentId, out var component))
            {
                return;
            }

            // The resolver maps the component to its capability set, and without IPresetCapability
            // there is no way to start a preset.
            var capability = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPresetCapability>();
            if (capability is null)
            {
                return;
            }

            await capability.StartPreset(presetNumber);
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning null when AudioComponentId is
        /// absent.
        /// </summary>
        public string GetAudioComponentId(SceneActionSettings actionSettings)
        {
            if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
            {
                return audioComponentId;
            }
            throw new InvalidOperationException("AudioComponentId parameter is required for SelectMusicPlayerPresetSceneAction.");
        }
    }
}
