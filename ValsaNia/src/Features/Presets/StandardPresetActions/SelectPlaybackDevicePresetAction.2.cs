namespace ValsaNia.Features.Presets.StandardPresetActions;

using System;
using System.Threading.Tasks;
using Contracts.Features.AudioComponents;
using Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using Contracts.Features.Presets;

/// <summary>
/// A preset action that routes audio to a specific playback device on a music player.
/// </summary>
/// <param name="capabilitiesProvider">The audio component capabilities resolver.</param>
internal class SelectPlaybackDevicePresetAction(
    IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Name under which the target playback device ID is stored as a parameter.
    /// </summary>
    public const string PlaybackDeviceIdParameterName = "PlaybackDeviceId";

    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "SelectPlaybackDevicePresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Select Playback Device";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Route audio to a specific playback device on the music player when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "Music Player";

    /// <summary>
    /// Executes this preset action, switching the active playback device.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings identifying the target component and
    /// playback device.</param>
    public async Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // Read first, so a missing component ID throws even when the playback device ID is
        // missing.
        var audioComponentId = this.GetAudioComponentId(actionSettings);

        // A missing playback device ID makes the action a silent no-op.
        if (!actionSettings.Parameters.TryGetValue(PlaybackDeviceIdParameterName,
                out var deviceId))
        {
            return;
        }

        // A component that is not in the execution context is skipped without error.
        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
        {
            return;
        }

        // Components that cannot select a playback device are skipped rather than treated as
        // failures.
        var capabilities = capabilitiesProvider.GetCapabilitiesFor(audioComponent);
        var deviceSelectionCapability =
            capabilities.FindCapability<IPlaybackDeviceSelectionCapability>();

        if (deviceSelectionCapability is null)
        {
            return;
        }

        // The stored device ID is passed through as is. The capability decides whether it exists.
        var result = await deviceSelectionCapability.SetActivePlaybackDevice(deviceId);

        // A failed switch becomes an exception. The device's reason is preferred, otherwise the
        // message quotes the device ID.
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                result.FailureReason ??
                $"Couldn't switch to playback device \"{deviceId}\".");
        }
    }

    /// <summary>
    /// Returns the audio component ID this action applies to.
    /// </summary>
    /// <remarks>
    /// <paramref name="actionSettings" /> parameters must contain the key
    /// <c>AudioComponentId</c> value of the target audio component.
    /// </remarks>
    /// <param name="actionSettings">The action settings to read the audio component ID from.</param>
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
                                            nameof(SelectPlaybackDevicePresetAction) + ".");
    }
}
