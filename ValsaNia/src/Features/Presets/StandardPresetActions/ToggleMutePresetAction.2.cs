/*
 * Flips the mute state of one audio component, chosen by its AudioComponentId parameter, when a
 * preset runs. The id is matched against the components of the execution context. The component's
 * volume-control capability is fetched through the capabilities resolver, and ToggleMute is
 * awaited on it. Components that are unknown or lack volume control are skipped silently.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal class ToggleMutePresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public const string AudioComponentIdParameterName = "AudioComponentId";

    public ToggleMutePresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _capabilitiesProvider = capabilitiesProvider;
    }

    public string Id => "ToggleMutePresetAction";
    public string DisplayName => "Toggle Mute";
    public string Description => "Toggle the mute state of the amplifier when the Preset is activated";
    public string Category => "Amplifier";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // Throws InvalidOperationException when the preset's parameters carry no AudioComponentId.
        var audioComponentId = GetAudioComponentId(actionSettings);
        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
        {
            return;
        }

        var volumeControlCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IVolumeControlCapability>();
        if (volumeControlCapability == null)
        {
            return;
        }

        // This is a toggle, not a set, so the outcome depends on the component's mute state when
        // the preset runs.
        await volumeControlCapability.ToggleMute();
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        {
            return audioComponentId;
        }
        throw new InvalidOperationException("AudioComponentId parameter is required for ToggleMutePresetAction.");
    }
}
