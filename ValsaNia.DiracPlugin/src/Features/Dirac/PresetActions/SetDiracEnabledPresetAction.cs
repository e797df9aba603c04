/*
 * On preset activation, turns Dirac Live on or off for the component named in the action's
 * parameters, using the same Dirac preset selection capability that chooses presets. The Mode
 * parameter picks the direction. A component missing from the context or lacking the capability
 * ends the action silently, while a missing component id throws.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

class SetDiracEnabledPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
{
    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string ModeParameterName = "Mode";
    public const string ModeEnable = "Enable";
    public const string ModeDisable = "Disable";

    public string Id => "SetDiracEnabledPresetAction";

    public string DisplayName => "Enable / Disable Dirac";

    public string Description => "Enable or disable Dirac Live on the device when the Preset is activated";

    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        string audioComponentId = GetAudioComponentId(actionSettings);
        if (!context.Components.TryGetValue(audioComponentId, out IAudioComponent? target))
        {
            return;
        }

        var capability = capabilitiesProvider
            .GetCapabilitiesFor(target).FindCapability<IDiracPresetSelectionCapability>();
        if (capability is null)
        {
            return;
        }

        // A missing Mode counts as Enable, and so does any value other than Disable, which is
        // compared ignoring case. For example, "disable" turns Dirac off, while "Off" turns it on.
        string mode = actionSettings.Parameters.TryGetValue(ModeParameterName, out string? m)
            ? m : ModeEnable;
        if (string.Equals(mode, ModeDisable, StringComparison.OrdinalIgnoreCase))
        {
            await capability.DisableDirac();
        }
        else
        {
            await capability.EnableDirac();
        }
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? id))
        {
            return id;
        }

        throw new InvalidOperationException($"{AudioComponentIdParameterName} parameter is required for {nameof(SetDiracEnabledPresetAction)}.");
    }
}
