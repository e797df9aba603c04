/*
 * Stops playback on whichever player is currently being controlled, with no parameters needed.
 * Execute asks the controlled-component resolver for the current Player, resolves its capabilities
 * and calls Stop on its playback-control capability. If no player is controlled or it lacks
 * playback control, the action quietly does nothing. Neither the execution context nor the action
 * settings are read.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal class StopPlaybackOnCurrentMusicPlayerPresetAction : ICurrentAudioComponentPresetAction
{
    private readonly IControlledAudioComponentResolver _controlledAudioComponentResolver;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public StopPlaybackOnCurrentMusicPlayerPresetAction(
        IControlledAudioComponentResolver controlledAudioComponentResolver, 
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _controlledAudioComponentResolver = controlledAudioComponentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public string Id => "StopPlaybackOnCurrentMusicPlayerPresetAction";

    public string DisplayName => "Stop Playback (Current Player)";

    public string Description => "Stop playback on the currently controlled music player when the Preset is activated";

    public string Category => "General";

    /// <summary>
    /// Returns Player regardless of the settings, the same type Execute looks up.
    /// </summary>
    public AudioComponentType GetAudioComponentType(PresetActionSettings actionSettings)
    {
        return AudioComponentType.Player;
    }

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // The player is looked up when the preset runs, so the action targets whatever is being
        // controlled at that moment.
        var player = _controlledAudioComponentResolver.FindControlledAudioComponent(AudioComponentType.Player);
        if (player == null)
        {
            return;
        }

        var playbackControl = _capabilitiesProvider.GetCapabilitiesFor(player).FindCapability<IPlaybackControlCapability>();
        if (playbackControl == null)
        {
            return;
        }

        // Only Stop is called; the player's other capabilities are left alone.
        await playbackControl.Stop();
    }
}
