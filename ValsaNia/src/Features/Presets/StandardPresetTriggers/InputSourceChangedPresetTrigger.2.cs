namespace ValsaNia.Features.Presets.StandardPresetTriggers;

using System;
using Contracts.Features.Presets;

/// <summary>
/// A preset trigger fired when an amplifier switches to a specific input
/// source. Matched by the <see cref="AudioComponentIdParameterName"/> and
/// <see cref="InputSourceIdParameterName"/> parameters.
/// </summary>
internal class InputSourceChangedPresetTrigger : IAudioComponentSpecificPresetTrigger
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Name under which the target input source ID is stored as a parameter.
    /// </summary>
    public const string InputSourceIdParameterName = "InputSourceId";

    /// <summary>
    /// Stable, persisted identifier for this preset trigger type.
    /// </summary>
    public string Id => "InputSourceChangedPresetTrigger";

    /// <summary>
    /// Human-readable name of this preset trigger type.
    /// </summary>
    public string DisplayName => "Input Source Changed";

    /// <summary>
    /// Human-readable description of this preset trigger type.
    /// </summary>
    public string Description => "Triggers when the amplifier switches to a specific input source";

    /// <summary>
    /// Category this preset trigger belongs to.
    /// </summary>
    public string Category => "Amplifier";

    /// <summary>
    /// Returns the audio component ID this trigger is bound to.
    /// </summary>
    /// <remarks>
    /// <paramref name="triggerSettings" /> parameters must contain the key
    /// <c>AudioComponentId</c> value of the target audio component.
    /// </remarks>
    /// <param name="triggerSettings">The trigger settings to read the
    /// audio component ID from.</param>
    public string GetAudioComponentId(PresetTriggerSettings triggerSettings)
    {
        // A missing audio component ID is a configuration error, so this throws rather than
        // returning a fallback, unlike the checks in Matches.
        if (triggerSettings.Parameters.TryGetValue(AudioComponentIdParameterName,
                out var audioComponentId))
        {
            return audioComponentId;
        }

        // Only reached when the parameter is absent; the message names the parameter and this
        // trigger type so the faulty preset can be found.
        throw new System.InvalidOperationException(AudioComponentIdParameterName +
                                                   " parameter is required for " + nameof(
                                                       InputSourceChangedPresetTrigger) +
                                                   ".");
    }

    /// <summary>
    /// Determines whether the given trigger settings represent this trigger
    /// type and match the given audio component and new active input source. Pass a <see langword="null"/> value to
    /// <paramref name="newInputSourceId" /> to match an off state.
    /// </summary>
    /// <param name="settings">The trigger settings to test.</param>
    /// <param name="audioComponentId">The audio component ID that just switched.</param>
    /// <param name="newInputSourceId">The new active input source ID, or
    /// <see langword="null"/> when the amplifier has just been powered off.</param>
    public bool Matches(PresetTriggerSettings settings, string audioComponentId,
        string? newInputSourceId)
    {
        // A settings entry without an audio component ID never matches, so incomplete trigger
        // settings are skipped silently instead of throwing as GetAudioComponentId does.
        if (!settings.Parameters.TryGetValue(AudioComponentIdParameterName,
                out var expectedAudioComponentId))
        {
            return false;
        }

        // A missing input source ID also means no match, so an incomplete trigger can never fire
        // by accident.
        if (!settings.Parameters.TryGetValue(InputSourceIdParameterName,
                out var expectedInputSourceId))
        {
            return false;
        }

        // Both IDs are compared ordinally ignoring case, so "Amp1"/"HDMI1" matches "amp1"/"hdmi1".
        // A null newInputSourceId is equal only to a null expected value.
        return string.Equals(expectedAudioComponentId, audioComponentId,
                   StringComparison.OrdinalIgnoreCase) &&
               string.Equals(expectedInputSourceId, newInputSourceId,
                   StringComparison.OrdinalIgnoreCase);
    }
}
