/*
 * Preset action that turns Dirac on or off for one audio component when a preset runs. It reads
 * the component id and mode from the action's parameters. It returns without doing anything when
 * the component is absent from the execution context or lacks the Dirac preset selection
 * capability. Otherwise it delegates to DiracDeviceActions.SetEnabled.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

internal class SetDiracEnabledPresetAction : IAudioComponentSpecificPresetAction
{
#pragma warning disable CS8618
    IAudioComponentCapabilitiesResolver audioComponentCapabilitiesResolver;
    DiracDeviceActions actions;
#pragma warning restore

    /// <summary>
    /// Parameter keys and mode values; the settings view model writes ModeEnable or ModeDisable
    /// under the same "Mode" key.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string ModeParameterName = "Mode";
    public const string ModeEnable = "Enable";
    public const string ModeDisable = "Disable";

    public SetDiracEnabledPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider, DiracDeviceActions actions)
    {
        audioComponentCapabilitiesResolver = capabilitiesProvider;
        this.actions = actions;
    }

    public string Id => nameof(SetDiracEnabledPresetAction);
    public string DisplayName => "Enable / Disable Dirac";
    public string Description => "Enable or disable Dirac Live on the device when the Preset is activated";
    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        string audioComponentId = GetAudioComponentId(actionSettings);

        if (!context.Components.TryGetValue(audioComponentId, out IAudioComponent? audioComponent))
            return;

        if (audioComponentCapabilitiesResolver.GetCapabilitiesFor(audioComponent).FindCapability<IDiracPresetSelectionCapability>() == null)
            return;

        // A missing Mode means enable, and any value other than Disable (compared
        // case-insensitively) also enables.
        string mode = actionSettings.Parameters.TryGetValue(ModeParameterName, out string? existingMode)
            ? existingMode
            : ModeEnable;

        if (string.Equals(mode, ModeDisable, StringComparison.OrdinalIgnoreCase))
            await actions.SetEnabled(audioComponentId, enabled: false, requireCurrent: false);
        else
            await actions.SetEnabled(audioComponentId, enabled: true, requireCurrent: false);
    }

    /// <summary>
    /// Throws rather than returning null, so Execute fails when the id parameter was never saved.
    /// An id that is saved but not found in the context is simply skipped.
    /// </summary>
    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out string? id))
            return id;

        throw new InvalidOperationException($"{AudioComponentIdParameterName} parameter is required for {nameof(SetDiracEnabledPresetAction)}.");
    }
}
