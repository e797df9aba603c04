/*
 * A preset action that toggles mute on one audio component, chosen by the "AudioComponentId"
 * parameter. Execute reads that id, looks up the component in the execution context, finds its
 * volume control capability and toggles mute. A missing component or capability ends the action
 * quietly.
 */
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal partial class ToggleMutePresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public ToggleMutePresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _capabilitiesProvider = capabilitiesProvider;
    }

    /// <summary>
    /// This is the key looked up in the action settings' Parameters.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    public string Id => "ToggleMutePresetAction";

    public string DisplayName => "Toggle Mute";

    public string Description => "Toggle the mute state of the amplifier when the Preset is activated";

    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // A missing parameter throws before any component lookup happens.
        var audioComponentId = GetAudioComponentId(actionSettings);

        if (!context.Components.TryGetValue(audioComponentId, out var component))
        {
            // Audio component is not found. Do nothing
            return;
        }

        var volumeControlCapability = _capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IVolumeControlCapability>();

        if (volumeControlCapability is null)
        {
            // Component does not support volume control. Do nothing
            return;
        }

        await volumeControlCapability.ToggleMute();
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        {
            return audioComponentId;
        }
        // Only reached when the parameter is absent, so a preset without it fails on execution
        // instead of being skipped.
        throw new InvalidOperationException("AudioComponentId parameter is required for ToggleMutePresetAction.");
    }
}
