/*
 * Preset action that switches a component's active input source. It reads the component id and
 * source id from the settings, finds that component in the execution context, asks the resolver
 * for its capabilities and, if input selection is among them, sets the source. A missing component
 * id or a failed switch throws. A missing source id, an unknown component or a missing capability
 * ends the action without error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SelectInputSourcePresetAction : IAudioComponentSpecificPresetAction
  {
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public SelectInputSourcePresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
      _capabilitiesProvider = capabilitiesProvider;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string InputSourceIdParameterName = "InputSourceId";

    public string Id => "SelectInputSourcePresetAction";

    public string DisplayName => "Select Input Source";

    public string Description => "Switch the amplifier to a specific input source when the Preset is activated";

    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      // This check runs first, so a missing AudioComponentId throws even when InputSourceId is
      // also absent.
      var audioComponentId = GetAudioComponentId(actionSettings);
      if (!actionSettings.Parameters.TryGetValue(InputSourceIdParameterName, out var inputSourceId))
        return;

      if (!context.Components.TryGetValue(audioComponentId, out var component))
        return;

      var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);

      // The negated type pattern also fails on null, so a component without input selection is
      // skipped.
      if (capabilities.FindCapability<IInputSelectionCapability>() is not IInputSelectionCapability inputSelection)
        return;

      var result = await inputSelection.SetActiveInputSourceById(inputSourceId);

      // With no FailureReason and a source id of "hdmi1", the message reads: Couldn't switch to
      // input source "hdmi1".
      if (!result.IsSuccess)
        throw new InvalidOperationException(result.FailureReason ?? $"Couldn't switch to input source \"{inputSourceId}\".");
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
      if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return audioComponentId;

      throw new InvalidOperationException("AudioComponentId parameter is required for SelectInputSourcePresetAction.");
    }
  }
}
