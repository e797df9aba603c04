/*
 * Preset action that makes the amplifier controller attach to the component whose id is stored in
 * the action's settings. If the settings hold no such id, it does nothing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.AudioComponents.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Presets.StandardPresetActions
{
  internal class SelectAmplifierPresetAction : IPresetAction
  {
    private readonly IAudioComponentController _amplifierController;

    /// <summary>
    /// The keyed-service attribute makes dependency injection supply the controller registered
    /// under the Amplifier key, rather than any other IAudioComponentController.
    /// </summary>
    public SelectAmplifierPresetAction([FromKeyedServices(AudioComponentType.Amplifier)] IAudioComponentController amplifierController)
    {
      _amplifierController = amplifierController;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";

    public string Id => "SelectAmplifierPresetAction";

    public string DisplayName => "Select Amplifier";

    public string Description => "Switch to a specific amplifier when the Preset is activated";

    public string Category => "General";

    public Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
      // A missing id ends the action with a completed task, not an error.
      if (!actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        return Task.CompletedTask;

      return _amplifierController.AttachToComponent(audioComponentId);
    }
  }
}
