namespace ValsaNia.Features.Presets.StandardPresetActions;

using System.Threading.Tasks;
using Contracts.Features.AudioComponents;
using Contracts.Features.Presets;

/// <summary>
/// A <see cref="ICurrentAudioComponentPresetAction" /> that starts playback on whichever music player
/// is currently selected at execution time.
/// </summary>
/// <param name="controlledAudioComponentResolver">The resolver that finds the components the user is currently
/// controlling.</param>
/// <param name="capabilitiesProvider">The audio component capabilities resolver.</param>
internal class StartPlaybackOnCurrentMusicPlayerPresetAction(
    IControlledAudioComponentResolver controlledAudioComponentResolver,
    IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : ICurrentAudioComponentPresetAction
{
    /// <summary>
    /// Stable, persisted identifier for this preset action type.
    /// </summary>
    public string Id => "StartPlaybackOnCurrentMusicPlayerPresetAction";

    /// <summary>
    /// Human-readable name of this preset action type.
    /// </summary>
    public string DisplayName => "Start Playback (Current Player)";

    /// <summary>
    /// Human-readable description of this preset action type.
    /// </summary>
    public string Description =>
        "Start playback on the currently controlled music player when the Preset is activated";

    /// <summary>
    /// Category this preset action belongs to.
    /// </summary>
    public string Category => "General";

    /// <summary>
    /// The audio component type this action targets - always a music player, matching what
    /// <see cref="Execute" /> controls.
    /// </summary>
    /// <param name="actionSettings">The per-preset settings for this action (unused).</param>
    public AudioComponentType GetAudioComponentType(PresetActionSettings actionSettings) =>
        AudioComponentType.MusicPlayer;

    /// <summary>
    /// Executes this preset action, starting playback on the currently controlled music player.
    /// </summary>
    /// <param name="context">The execution context providing access to audio components.</param>
    /// <param name="actionSettings">The per-preset settings for this action (unused).</param>
    public async Task Execute(PresetExecutionContext context,
        PresetActionSettings actionSettings)
    {
        // The target is resolved when the action runs, not from the settings or
        // context.Components, so it follows whichever music player is selected at that moment.
        var audioComponent =
            controlledAudioComponentResolver.FindControlledAudioComponent(
                AudioComponentType.MusicPlayer);

        // When no music player is currently controlled, the action does nothing.
        if (audioComponent is null)
        {
            return;
        }

        // A controlled player without playback control is skipped rather than treated as a
        // failure.
        var capabilities = capabilitiesProvider.GetCapabilitiesFor(audioComponent);
        var playbackControlCapability =
            capabilities
                .FindCapability<Contracts.Features.AudioComponents.Capabilities.PlaybackControl
                    .IPlaybackControlCapability>();

        // Missing playback control is not an error, so the action ends quietly.
        if (playbackControlCapability is null)
        {
            return;
        }

        // Any failure from Play surfaces only if it throws. No result is checked here.
        await playbackControlCapability.Play();
    }
}
