/*
 * Starts playback on whichever music player is currently controlled when the preset runs, rather
 * than on a player saved in the settings. Execute asks the controlled-component resolver for the
 * music player, then the capabilities resolver for playback control, and calls Play. If either
 * lookup returns null, the action returns without error.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>
/// Starts playback using IPlaybackControlCapability on the currently controlled music player (no AudioComponentId parameter).
/// </summary>
internal class StartPlaybackOnCurrentMusicPlayerPresetAction(
    IControlledAudioComponentResolver controlledAudioComponentResolver,
    IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : ICurrentAudioComponentPresetAction
{
    public string Id => "StartPlaybackOnCurrentMusicPlayerPresetAction";
    public string DisplayName => "Start Playback (Current Player)";
    public string Description => "Start playback on the currently controlled music player when the Preset is activated";
    public string Category => "General";

    /// <summary>
    /// The settings are ignored, so every instance reports the music player type.
    /// </summary>
    public AudioComponentType GetAudioComponentType(PresetActionSettings actionSettings) => AudioComponentType.MusicPlayer;

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // Resolved at execution time, so the target is whichever player is controlled at that
        // moment.
        var component = controlledAudioComponentResolver.FindControlledAudioComponent(AudioComponentType.MusicPlayer);
        if (component is null)
        {
            // No controlled music player found, skip execution
            return;
        }

        var playbackControl = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();

        // A player without playback control is skipped silently, just like a missing player.
        if (playbackControl is null)
        {
            return;
        }

        await playbackControl.Play();
    }
}
