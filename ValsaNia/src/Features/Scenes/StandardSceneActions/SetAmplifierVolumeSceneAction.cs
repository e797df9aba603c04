/*
 * Sets one component of the running scene to a target volume in decibels. Execute reads the
 * component id through GetAudioComponentId, which throws if it is absent, and parses VolumeDb with
 * the invariant culture. It then looks the component up in the scene context and hands both to the
 * safe volume adjustment service, which makes the actual change. An unparsable volume or an
 * unknown component ends the action silently.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.AudioComponents.Services;
using System.Globalization;

namespace ValsaNia.Features.Scenes.StandardSceneActions
{
    /// <summary>
    /// Scene action that sets the volume of an audio component to a specific level
    /// </summary>
    internal class SetAmplifierVolumeSceneAction : IAudioComponentSpecificSceneAction
    {
        public const string AudioComponentIdParameterName = "AudioComponentId";
        public const string VolumeDbParameterName = "VolumeDb";

        /// <summary>
        /// Every volume change from this action goes through this service and never to the
        /// component directly.
        /// </summary>
        private readonly ISafeVolumeAdjustmentService safeVolumeAdjustmentService;

        public SetAmplifierVolumeSceneAction(ISafeVolumeAdjustmentService safeVolumeAdjustmentService)
        {
            this.safeVolumeAdjustmentService = safeVolumeAdjustmentService;
        }

        public string Id => "SetAmplifierVolumeSceneAction";

        public string DisplayName => "Set Amplifier Volume";

        public string Description => "Set the volume of a specific amplifier to a target level";

        public string Category => "Amplifier";

        public async Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings)
        {
            // This is read first, so a missing AudioComponentId throws even when VolumeDb is also
            // missing.
            var amplifierId = GetAudioComponentId(actionSettings);

            // With the invariant culture the decimal separator is "." whatever the machine's
            // locale, so "-20.5" yields -20.5 dB. Text that does not parse ends the action.
            if (!actionSettings.Parameters.TryGetValue(VolumeDbParameterName, out var volumeDbValue) ||
                !double.TryParse(volumeDbValue, CultureInfo.InvariantCulture, out var targetVolumeDb))
            {
                return;
            }

            if (!context.Components.TryGetValue(amplifierId, out var amplifier))
            {
                return;
            }

            await safeVolumeAdjustmentService.SetVolumeDb(amplifier, targetVolumeDb);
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
            throw new InvalidOperationException("AudioComponentId parameter is required for SetAmplifierVolumeSceneAction.");
        }

        private async Task WaitForConnected(IAudioComponent amplifier)
        {
            if (amplifier.Status == AudioComponentStatus.Connected)
            {
                return;
            }

            await amplifier.StartConnecting(CancellationToken.None);
        }
    }
}
