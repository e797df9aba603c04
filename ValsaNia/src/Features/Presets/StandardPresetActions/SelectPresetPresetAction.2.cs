namespace ValsaNia.Features.Presets.StandardPresetActions;

using System;
using System.Threading.Tasks;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;

/// <summary>
/// A preset action that activates a specific preset number on an amplifier.
/// </summary>
/// <param name="capabilitiesProvider">The audio component capabilities resolver.</param>
internal class SelectPresetPresetAction(
    IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Name under which the preset number is stored as a parameter.
    /// </summary>
    public const string PresetNumberParameterName = "PresetNumber";

    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "SelectPresetPresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Select Preset";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Activate a specific preset on the device when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "Amplifier";

    /// <summary>
    /// Executes this preset action, activating the selected preset.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings for this action, specifying the target component
    /// and the preset number.</param>
    public async Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // Read first, so a missing component ID throws even when the preset number is missing or
        // invalid.
        var audioComponentId = this.GetAudioComponentId(actionSettings);

        // A missing or non-integer preset number makes the action a silent no-op.
        if (!TryGetPresetNumber(actionSettings, out var presetNumber))
        {
            return;
        }

        // A component that is not in the execution context is skipped without error.
        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
        {
            return;
        }

        // Components without preset support are skipped rather than treated as failures.
        var capabilities = capabilitiesProvider.GetCapabilitiesFor(audioComponent);
        var presetCapability = capabilities
            .FindCapability<Contracts.Features.AudioComponents.Capabilities.Presets
                .IPresetCapability>();

        if (presetCapability is null)
        {
            return;
        }

        // The parsed number is passed on unchanged. Any range checks are left to the capability,
        // which reports them through the result.
        var result = await presetCapability.StartPreset(presetNumber);

        // A failed start becomes an exception. The device's reason is preferred, otherwise the
        // message names the preset number.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                result.FailureReason ?? $"Couldn't start preset {presetNumber}.");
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
                                            nameof(SelectPresetPresetAction) + ".");
    }

    /// <summary>
    /// Reads the configured preset number from the settings dictionary.
    /// </summary>
    /// <param name="settings">The per-preset settings dictionary.</param>
    /// <param name="presetNumber">The parsed preset number, when present and valid.</param>
    /// <returns><see langword="true" /> when a valid preset number was configured.</returns>
    private static bool TryGetPresetNumber(PresetActionSettings settings,
        out int presetNumber)
    {
        // The out value is set up front because it must be assigned even when the key lookup fails
        // and int.TryParse never runs.
        presetNumber = 0;

        // int.TryParse here uses the current culture and integer style. "3" parses, while "3.0",
        // "" or an out-of-range value fail, and the action is skipped.
        return settings.Parameters.TryGetValue(PresetNumberParameterName, out var raw) &&
               int.TryParse(raw, out presetNumber);
    }
}
