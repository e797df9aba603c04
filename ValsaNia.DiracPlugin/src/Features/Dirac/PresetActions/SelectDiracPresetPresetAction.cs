/*
 * Runs when a preset is activated: it reads the target component id and a Dirac preset value from
 * the action's parameters, finds that component among the context's components, and asks the
 * component's Dirac preset selection capability to switch to that value. A missing preset value, a
 * component absent from the context, or a component without the capability ends the action
 * silently. Only a missing component id throws.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

class SelectDiracPresetPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
{
    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string PresetValueParameterName = "PresetValue";

    public string Id => "SelectDiracPresetPresetAction";

    public string DisplayName => "Select Dirac Preset";

    public string Description => "Activate a specific Dirac Live preset on the device when the Preset is activated";

    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // The id is read first, so a missing id throws even when the preset value is also missing.
        string audioComponentId = GetAudioComponentId(actionSettings);
        if (!actionSettings.Parameters.TryGetValue(PresetValueParameterName, out string? presetValue))
        {
            return;
        }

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

        // The stored string is passed on as it is; it is the value the settings view model saved
        // from a listed preset.
        await capability.SelectPreset(presetValue);
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? id))
        {
            return id;
        }

        throw new InvalidOperationException($"{AudioComponentIdParameterName} parameter is required for {nameof(SelectDiracPresetPresetAction)}.");
    }
}
