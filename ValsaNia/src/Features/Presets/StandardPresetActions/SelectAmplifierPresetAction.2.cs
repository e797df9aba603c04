namespace ValsaNia.Features.Presets.StandardPresetActions;

using System.Threading.Tasks;
using AudioComponents.Services;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// A preset action that switches the current amplifier to a specific amplifier when executed.
/// </summary>
/// <param name="amplifierController">The amplifier controller to use to switch to the selected amplifier.</param>
internal class SelectAmplifierPresetAction(
    [FromKeyedServices(AudioComponentType.Amplifier)]
    IAudioComponentController amplifierController)
    : IPresetAction
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "SelectAmplifierPresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Select Amplifier";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Switch to a specific amplifier when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "General";

    /// <summary>
    /// Executes this preset action, switching the amplifier to the specified one.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings for this action, specifying the target amplifier.</param>
    public Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // With no component ID configured, the action does nothing and completes successfully
        // instead of throwing.
        if (!actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName,
                out var audioComponentId))
        {
            return Task.CompletedTask;
        }

        // The task from the keyed amplifier controller is returned directly, so any failure in
        // attaching surfaces to whoever awaits Execute.
        return amplifierController.AttachToComponent(audioComponentId);
    }
}
