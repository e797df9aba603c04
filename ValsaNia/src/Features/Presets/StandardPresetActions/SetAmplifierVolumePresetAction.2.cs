namespace ValsaNia.Features.Presets.StandardPresetActions;

using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;

/// <summary>
/// A preset action that sets the volume of a specific amplifier to an arbitrary
/// target level in dB.
/// </summary>
/// <param name="safeVolumeAdjustmentService">The safe volume adjustment service used to set the target
/// volume.</param>
internal class SetAmplifierVolumePresetAction(
    ISafeVolumeAdjustmentService safeVolumeAdjustmentService)
    : IAudioComponentSpecificPresetAction
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Name under which the target volume (in dB) is stored as a parameter.
    /// </summary>
    public const string VolumeDbParameterName = "VolumeDb";

    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "SetAmplifierVolumePresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Set Amplifier Volume";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Set the volume of a specific amplifier to a target level";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "Amplifier";

    /// <summary>
    /// Executes this preset action, setting the volume of the specified amplifier
    /// using the configured safe volume adjustment service.
    /// </summary>
    /// <param name="context">The execution context providing access to the target audio component.</param>
    /// <param name="actionSettings">The per-preset settings identifying the audio component and target volume.</param>
    public async Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // Read first, so a missing component ID throws even when the volume is missing or
        // unparsable.
        var audioComponentId = this.GetAudioComponentId(actionSettings);

        // A missing or unparsable volume makes the action a silent no-op.
        if (!TryGetVolumeDb(actionSettings, out var db))
        {
            return;
        }

        // Unlike the other component actions, this uses the indexer rather than TryGetValue, so a
        // component missing from the context is not skipped here.
        var audioComponent = context.Components[audioComponentId];

        // The volume is applied through the safe adjustment service rather than sent to the device
        // directly.
        var result =
            await safeVolumeAdjustmentService.SetVolumeDb(audioComponent, db);

        // Reason is preferred. Otherwise the Outcome value is put into the message so a failure
        // without a reason can still be told apart.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                result.Reason ?? $"Preset volume command failed: {result.Outcome}");
        }
    }

    private async Task WaitForConnected(IAudioComponent amplifier)
    {
        // A component that is already connected returns at once without starting a new connection
        // attempt.
        if (amplifier.Status == AudioComponentStatus.Connected)
        {
            return;
        }

        // Passing CancellationToken.None means this wait cannot be cancelled by the caller.
        await amplifier.StartConnecting(CancellationToken.None);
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
        if (actionSettings.Parameters.TryGetValue(
                AudioComponentIdParameterName, out var audioComponentId))
        {
            return audioComponentId;
        }

        throw new InvalidOperationException(AudioComponentIdParameterName +
                                            " parameter is required for " +
                                            nameof(SetAmplifierVolumePresetAction) + ".");
    }

    /// <summary>
    /// Reads the configured target volume from the settings dictionary.
    /// </summary>
    /// <param name="settings">The per-preset settings dictionary.</param>
    /// <param name="db">The parsed target volume, when present and valid.</param>
    /// <returns><see langword="true" /> when a valid target volume was configured.</returns>
    private static bool TryGetVolumeDb(PresetActionSettings settings,
        out double db)
    {
        // The out value is set up front because it must be assigned even when the key lookup fails
        // and the parse never runs.
        db = 0;

        // The invariant culture means "-20.5" parses as -20.5 dB whatever the system locale is,
        // while "-20,5" does not.
        return settings.Parameters.TryGetValue(VolumeDbParameterName, out var raw) &&
               double.TryParse(raw, CultureInfo.InvariantCulture, out db);
    }
}
