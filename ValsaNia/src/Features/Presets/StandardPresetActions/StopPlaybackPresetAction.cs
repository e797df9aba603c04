/*
 * Stops playback on one audio component named by a preset parameter. Execute gets the component id
 * from GetAudioComponentId, finds that component in the execution context, resolves its
 * capabilities and calls Stop on its playback-control capability. A missing id parameter throws,
 * but an unknown component or one without playback control makes the action return without doing
 * anything.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal partial class StopPlaybackPresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public StopPlaybackPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _capabilitiesProvider = capabilitiesProvider;
    }
    
    /// <summary>
    /// Key in the action's Parameters whose value identifies the component to stop.
    /// </summary>
    public const string AudioComponentIdParameterName = "AudioComponentId";

    public string Id => "StopPlaybackPresetAction";
    
    public string DisplayName => "Stop Playback";
    
    public string Description => "Stop playback on the music player when the Preset is activated";
    
    public string Category => "Music Player";
    
    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        string audioComponentId = GetAudioComponentId(actionSettings);
        // A component id absent from this execution context is skipped silently rather than
        // reported.
        if (!context.Components.TryGetValue(audioComponentId, out var component))
        {
            return;
        }
        
        var playbackControl = _capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();
        if (playbackControl == null)
        {
            return;
        }
        
        await playbackControl.Stop();
    }
    
    /// <summary>
    /// Throws only when the key is absent; any value that is present, including an empty one, is
    /// passed back as it is.
    /// </summary>
    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var id))
        {
            return id;
        }
        throw new InvalidOperationException("AudioComponentId parameter is required for StopPlaybackPresetAction.");
    }
}
