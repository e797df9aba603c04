/*
 * Decides whether an input-source change on a device should fire a preset. GetAudioComponentId
 * exposes the configured device so the trigger can be tied to one amplifier. Matches compares an
 * incoming device id and new input source id against the stored ones.
 */
using System;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

/// <summary>
/// Preset trigger that fires when the amplifier's selected input source changes.
/// </summary>
internal partial class InputSourceChangedPresetTrigger : IAudioComponentSpecificPresetTrigger
{
    public string Id => "InputSourceChangedPresetTrigger";
    public string DisplayName => "Input Source Changed";
    public string Description => "Triggers when the amplifier switches to a specific input source";
    public string Category => "Amplifier";

    public string GetAudioComponentId(PresetTriggerSettings triggerSettings)
    {
        // Only the key's presence is checked; a stored empty or blank value is returned as it is.
        if (triggerSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var id))
        {
            return id;
        }
        throw new InvalidOperationException("AudioComponentId parameter is required for InputSourceChangedPresetTrigger.");
    }
    public bool Matches(PresetTriggerSettings settings, string audioComponentId, string newInputSourceId)
    {
        // Settings that lack either the device key or the input-source key never match, whereas
        // GetAudioComponentId throws in the same case.
        if (!settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var configuredAudioComponentId))
        {
            return false;
        }
        if (!settings.Parameters.TryGetValue(InputSourceIdParameterName, out var configuredInputSourceId))
        {
            return false;
        }
        // Both ids are compared ignoring case, so a configured "HDMI1" matches an incoming
        // "hdmi1", and both comparisons must hold.
        return string.Equals(configuredAudioComponentId, audioComponentId, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(configuredInputSourceId, newInputSourceId, StringComparison.OrdinalIgnoreCase);
    }
}
