/*
 * Preset action that sets an amplifier's volume in decibels. It reads the amplifier id and a
 * target level from the settings, takes the amplifier from the execution context and passes both
 * to the volume adjustment service, throwing if the service reports failure. A missing amplifier
 * id also throws, while a missing or unparsable level ends the action with no change.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using System.Globalization;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SetAmplifierVolumePresetAction : IAudioComponentSpecificPresetAction
  {
    private readonly ISafeVolumeAdjustmentService _safeVolumeAdjustmentService;

    public SetAmplifierVolumePresetAction(ISafeVolumeAdjustmentService safeVolumeAdjustmentService)
    {
      _safeVolumeAdjustmentService = safeVolumeAdjustmentService;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string VolumeDbParameterName = "VolumeDb";

    public string Id => "SetAmplifierVolumePresetAction";

    public string DisplayName => "Set Amplifier Volume";

    public string Description => "Set the volume of a specific amplifier to a target level";

    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      var amplifierId = GetAudioComponentId(actionSettings);
      // Parsing uses the invariant culture, so "-20.5" gives -20.5 whatever the machine's locale.
      // A missing or non-numeric value returns without error.
      if (!actionSettings.Parameters.TryGetValue(VolumeDbParameterName, out var targetVolumeDbText) ||
          !double.TryParse(targetVolumeDbText, CultureInfo.InvariantCulture, out var targetVolumeDb))
      {
        return;
      }

      // Unlike the other component actions, this indexes Components directly instead of using
      // TryGetValue.
      var amplifier = context.Components[amplifierId];
      var result = await _safeVolumeAdjustmentService.SetVolumeDb(amplifier, targetVolumeDb);

      // When Reason is null, the message names the Outcome value instead.
      if (!result.IsSuccess)
        throw new InvalidOperationException(result.Reason ?? $"Preset volume command failed: {result.Outcome}");
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
      if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return audioComponentId;

      throw new InvalidOperationException("AudioComponentId parameter is required for SetAmplifierVolumePresetAction.");
    }

    private async Task WaitForConnected(IAudioComponent amplifier)
    {
      if (amplifier.Status == AudioComponentStatus.Connected)
        return;

      await amplifier.StartConnecting(CancellationToken.None);
    }
  }
}
