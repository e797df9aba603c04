/*
 * Preset action that starts a numbered preset on a music player component. It takes the component
 * id and preset number from the settings, looks the component up in the execution context,
 * resolves its capabilities and calls StartPreset when a preset capability exists. A missing
 * component id or a failed start throws, and other gaps end the action without error. Apart from
 * Id, Description and Category, its steps match SelectPresetPresetAction, and both share the
 * display name "Select Preset".
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SelectMusicPlayerPresetPresetAction : IAudioComponentSpecificPresetAction
  {
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public SelectMusicPlayerPresetPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
      _capabilitiesProvider = capabilitiesProvider;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string PresetNumberParameterName = "PresetNumber";

    public string Id => "SelectMusicPlayerPresetPresetAction";

    public string DisplayName => "Select Preset";

    public string Description => "Activate a specific preset on the music player when the Preset is activated";

    public string Category => "Music Player";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      var audioComponentId = GetAudioComponentId(actionSettings);
      // The number must parse as an int: "3" gives 3, while "three" or a missing key ends the
      // action without error.
      if (!actionSettings.Parameters.TryGetValue(PresetNumberParameterName, out var presetNumberText) ||
          !int.TryParse(presetNumberText, out var presetNumber))
      {
        return;
      }

      if (!context.Components.TryGetValue(audioComponentId, out var component))
        return;

      var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);

      if (capabilities.FindCapability<IPresetCapability>() is not IPresetCapability presetCapability)
        return;

      var result = await presetCapability.StartPreset(presetNumber);

      // With a null FailureReason and preset 3, the message is: Couldn't start preset 3.
      if (!result.IsSuccess)
        throw new InvalidOperationException(result.FailureReason ?? $"Couldn't start preset {presetNumber}.");
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
      if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return audioComponentId;

      throw new InvalidOperationException("AudioComponentId parameter is required for SelectMusicPlayerPresetPresetAction.");
    }
  }
}
