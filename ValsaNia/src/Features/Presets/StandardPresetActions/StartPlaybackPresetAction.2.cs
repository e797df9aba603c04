namespace ValsaNia.Features.Presets.StandardPresetActions;

using System;
using System.Threading.Tasks;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;

/// <summary>
/// A preset action that starts playback on a music player.
/// </summary>
/// <param name="capabilitiesProvider">The audio component capabilities resolver.</param>
internal class StartPlaybackPresetAction(
    IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
{
    /// <summary>
    /// Name under which the target audio component ID is stored as a parameter.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "StartPlaybackPresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Start Playback";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Start playback on the music player when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "Music Player";

    /// <summary>
    /// Executes this preset action, starting playback.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings for this action.</param>
    public async Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // A missing component ID throws. Everything after this point only skips the action.
        var audioComponentId = this.GetAudioComponentId(actionSettings);

        // A component that is not in the execution context is skipped without error.
        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
        {
            return;
        }

        // Components without playback control are skipped rather than treated as failures.
        var capabilities = capabilitiesProvider.GetCapabilitiesFor(audioComponent);
        var playbackControlCapability = capabilities.FindCapability<Contracts.Features
            .AudioComponents.Capabilities.PlaybackControl.IPlaybackControlCapability>();

        if (playbackControlCapability is null)
        {
            return;
        }

        // Any failure from Play surfaces only if it throws. No result is checked here.
        await playbackControlCapability.Play();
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
        // The component ID is the only setting and is mandatory, so its absence throws instead of
        // skipping the action.
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName,
                out var audioComponentId))
        {
            return audioComponentId;
        }

        throw new InvalidOperationException(AudioComponentIdParameterName +
                                            " parameter is required for " +
                                            nameof(StartPlaybackPresetAction) + ".");
    }
}
