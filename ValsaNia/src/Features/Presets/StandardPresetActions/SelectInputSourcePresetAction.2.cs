namespace ValsaNia.Features.Presets.StandardPresetActions;

using System;
using System.Threading.Tasks;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;

/// <summary>
/// A preset action that selects an input source on a assigned audio component (amplifier).
/// </summary>
/// <param name="capabilitiesProvider">The audio component capabilities resolver.</param>
internal class SelectInputSourcePresetAction(
    IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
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
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "SelectInputSourcePresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Select Input Source";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Switch the amplifier to a specific input source when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "Amplifier";

    /// <summary>
    /// Executes this preset action.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings for this action, specifying the target input source and
    /// audio component.</param>
    public async Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // Read first, so a missing component ID throws even when the input source ID is also
        // missing.
        var audioComponentId = this.GetAudioComponentId(actionSettings);

        // A missing input source ID makes the action a silent no-op.
        if (!actionSettings.Parameters.TryGetValue(InputSourceIdParameterName,
                out var inputSourceId))
        {
            return;
        }

        // A component that is not in the execution context, for example one that is not currently
        // available, is skipped without error.
        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
        {
            return;
        }

        // Components without input selection support are skipped rather than treated as failures.
        var inputSelectionCapability = capabilitiesProvider.GetCapabilitiesFor(audioComponent)
            .FindCapability<Contracts.Features.AudioComponents.Capabilities.InputSelection
                .IInputSelectionCapability>();

        if (inputSelectionCapability is null)
        {
            return;
        }

        // Only an unsuccessful result is turned into an exception below. The device's own reason
        // is preferred over the generic message.
        var result =
            await inputSelectionCapability.SetActiveInputSourceById(inputSourceId);

        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                result.FailureReason ??
                $"Couldn't switch to input source \"{inputSourceId}\".");
        }
    }

    /// <summary>
    /// Returns the audio component ID this action applies to.
    /// </summary>
    /// <remarks>
    /// <paramref name="actionSettings" /> parameters must contain the key
    /// <c>AudioComponentId</c> value of the target audio component.
    /// </remarks>
    /// <param name="actionSettings">The action settings to read the
    /// audio component ID from.</param>
    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        // Unlike the other settings, the component ID is mandatory, so its absence throws instead
        // of skipping the action.
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName,
                out var audioComponentId))
        {
            return audioComponentId;
        }

        throw new InvalidOperationException(AudioComponentIdParameterName +
                                            " parameter is required for " +
                                            nameof(SelectInputSourcePresetAction) +
                                            ".");
    }
}
