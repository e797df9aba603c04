/*
 * Applies one sound-control setting to a device chosen by id in the preset's parameters, either as
 * a chosen option or as a numeric value. Execute finds the device among the execution context's
 * connected components. It takes the option path when both the option and control ids are present
 * and the numeric path otherwise, and both paths hand the write to the shared
 * SoundControlAdjustmentService. Every failure, from a missing device to a rejected write, is
 * thrown as InvalidOperationException. The two sealed subclasses only fix the component type and
 * action id, and the type also steers the display name and category.
 */
using System.Globalization;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Presets.Services;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>
/// Sets a sound control on the selected component: a chosen option is applied with
/// <see cref="SoundControlAdjustmentService.SetChoice"/>, a numeric target value with
/// <see cref="SoundControlAdjustmentService.SetValue"/>. The two derived actions (one for
/// amplifiers, one for music players) supply the component type and id.
/// </summary>
internal abstract class SetSoundControlPresetAction(
    SoundControlAdjustmentService soundControls)
    : ISoundControlPresetAction
{
    /// <summary>
    /// Reuses the shared device-id key, so this action stores its device under the same parameter
    /// name that PresetActionDevices reads.
    /// </summary>
    public const string AudioComponentIdParameterName = PresetActionDevices.AudioComponentIdParameterName;
    public const string ControlIdParameterName = "SoundControlId";
    public const string OptionParameterName = "SoundControlOptionId";
    public const string ValueParameterName = "SoundControlValue";

    public abstract AudioComponentType ComponentType { get; }

    public abstract string Id { get; }

    /// <summary>
    /// Any component type other than Amplifier gets the music player wording, and Category below
    /// follows the same rule.
    /// </summary>
    public string DisplayName => ComponentType == AudioComponentType.Amplifier
        ? "Set Amplifier Sound Control" : "Set Music Player Sound Control";

    public string Description =>
        "Set a sound control to a specific value or turn it on or off. Add another action to adjust another control.";

    public string Category => ComponentType == AudioComponentType.Amplifier ? "Amplifier" : "Music Player";

    public bool AllowMultipleInstances => true;

    /// <summary>
    /// A missing key and a blank or whitespace id are both rejected here, so Execute never looks up
    /// an empty id.
    /// </summary>
    public string GetAudioComponentId(PresetActionSettings settings) =>
        settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var id) && !string.IsNullOrWhiteSpace(id)
            ? id : throw new InvalidOperationException("Choose a device for this sound control action.");

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        var componentId = GetAudioComponentId(actionSettings);
        // Unlike the playback actions, a device missing from the connected components makes this
        // action fail instead of being skipped.
        if (!context.Components.TryGetValue(componentId, out var component))
        {
            throw new InvalidOperationException("The selected sound control device is unavailable.");
        }

        // The option path wins whenever both keys exist, even if a value parameter is also set.
        // Its ids are passed on without a blank check, so that validation is left to SetChoice.
        if (actionSettings.Parameters.TryGetValue(OptionParameterName, out var optionId) &&
            actionSettings.Parameters.TryGetValue(ControlIdParameterName, out var controlId))
        {
            var result = await soundControls.SetChoice(component, ComponentType, controlId, optionId);
            if (!result.IsSuccess)
            {
                throw new InvalidOperationException(result.FailureReason);
            }

            return;
        }

        // Every failed condition leads to the same error. Parsing uses the invariant culture, so
        // "0.5" becomes 0.5 while "0,5" fails, and "NaN" or "Infinity" parse but are then rejected
        // by IsFinite.
        if (!actionSettings.Parameters.TryGetValue(ControlIdParameterName, out var rangeControlId) ||
            string.IsNullOrWhiteSpace(rangeControlId) ||
            !actionSettings.Parameters.TryGetValue(ValueParameterName, out var valueText) ||
            !double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
        {
            throw new InvalidOperationException(
                "Choose a sound control and a valid target value for this action.");
        }

        // The service reports failure through its result rather than by throwing, so its reason is
        // rethrown here as the exception message, just as on the option path.
        var written = await soundControls.SetValue(component, ComponentType, rangeControlId, value);
        if (!written.IsSuccess)
        {
            throw new InvalidOperationException(written.FailureReason);
        }
    }
}

/// <summary>Preset action that sets an amplifier sound control.</summary>
internal sealed class SetAmplifierSoundControlPresetAction(
    SoundControlAdjustmentService soundControls) : SetSoundControlPresetAction(soundControls)
{
    /// <summary>
    /// Passed to the service on every write and used to pick the amplifier labels.
    /// </summary>
    public override AudioComponentType ComponentType => AudioComponentType.Amplifier;
    public override string Id => "SetAmplifierSoundControlPresetAction";
}

/// <summary>Preset action that sets a music player sound control.</summary>
internal sealed class SetMusicPlayerSoundControlPresetAction(
    SoundControlAdjustmentService soundControls) : SetSoundControlPresetAction(soundControls)
{
    public override AudioComponentType ComponentType => AudioComponentType.MusicPlayer;
    public override string Id => "SetMusicPlayerSoundControlPresetAction";
}
