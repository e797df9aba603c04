/*
 * Preset action that starts a numbered preset on a device in the Amplifier category. The settings
 * give the component id and preset number, the execution context gives the component, and the
 * resolver's capabilities give the preset capability that runs StartPreset. A missing component id
 * or a failed start throws. A missing or non-integer number, an unknown id or a missing capability
 * ends the action without error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SelectPresetPresetAction : IAudioComponentSpecificPresetAction
  {
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public SelectPresetPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
      _capabilitiesProvider = capabilitiesProvider;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string PresetNumberParameterName = "PresetNumber";

    public string Id => "SelectPresetPresetAction";

    public string DisplayName => "Select Preset";

    public string Description => "Activate a specific preset on the device when the Preset is activated";

    /// <summary>
    /// This action shares the display name "Select Preset" with the music player variant, so this
    /// Category and the Id keep the two distinct.
    /// </summary>
    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      var audioComponentId = GetAudioComponentId(actionSettings);
      if (!actionSettings.Parameters.TryGetValue(PresetNumberParameterName, out var presetNumberText) ||
          !int.TryParse(presetNumberText, out var presetNumber))
      {
        return;
      }

      // TryGetValue keeps an id that is absent from the context from throwing.
      if (!context.Components.TryGetValue(audioComponentId, out var component))
        return;

      var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);

      if (capabilities.FindCapability<IPresetCapability>() is not IPresetCapability presetCapability)
        return;

      var result = await presetCapability.StartPreset(presetNumber);

      if (!result.IsSuccess)
        throw new InvalidOperationException(result.FailureReason ?? $"Couldn't start preset {presetNumber}.");
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
      if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return audioComponentId;

      throw new InvalidOperationException("AudioComponentId parameter is required for SelectPresetPresetAction.");
    }
  }
}
