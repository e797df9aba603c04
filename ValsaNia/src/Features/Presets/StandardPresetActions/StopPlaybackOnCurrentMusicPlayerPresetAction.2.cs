/*
 * Stops playback on whichever music player is currently being controlled when a preset runs. The
 * target comes neither from the preset's parameters nor from its context, but from the
 * controlled-component resolver at execution time. As a result, the same preset acts on different
 * players depending on what is controlled then. If there is no controlled player, or it has no
 * playback-control capability, the action does nothing.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal class StopPlaybackOnCurrentMusicPlayerPresetAction : ICurrentAudioComponentPresetAction
{
    private readonly IControlledAudioComponentResolver _controlledAudioComponentResolver;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public StopPlaybackOnCurrentMusicPlayerPresetAction(IControlledAudioComponentResolver controlledAudioComponentResolver, IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _controlledAudioComponentResolver = controlledAudioComponentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public string Id => "StopPlaybackOnCurrentMusicPlayerPresetAction";
    public string DisplayName => "Stop Playback (Current Player)";
    public string Description => "Stop playback on the currently controlled music player when the Preset is activated";
    public string Category => "General";

    /// <summary>
    /// Returns MusicPlayer regardless of the settings passed in.
    /// </summary>
    public AudioComponentType GetAudioComponentType(PresetActionSettings actionSettings)
    {
        return AudioComponentType.MusicPlayer;
    }

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // Looked up on every run, so a change of the controlled player between runs is picked up.
        var audioComponent = _controlledAudioComponentResolver.FindControlledAudioComponent(AudioComponentType.MusicPlayer);
        if (audioComponent == null)
        {
            return;
        }

        var playbackControlCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IPlaybackControlCapability>();
        if (playbackControlCapability == null)
        {
            return;
        }

        await playbackControlCapability.Stop();
    }
}
