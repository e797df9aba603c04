/*
 * Stops playback on one fixed audio component, named by the AudioComponentId parameter, when a
 * preset runs. Execute resolves that id against the components in the execution context. It asks
 * the capabilities resolver for the component's playback-control capability and awaits Stop on it.
 * A component absent from the context, or one lacking that capability, ends the action without
 * effect.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal class StopPlaybackPresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public const string AudioComponentIdParameterName = "AudioComponentId";

    public StopPlaybackPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _capabilitiesProvider = capabilitiesProvider;
    }

    public string Id => "StopPlaybackPresetAction";
    public string DisplayName => "Stop Playback";
    public string Description => "Stop playback on the music player when the Preset is activated";
    public string Category => "Music Player";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // A missing parameter raises InvalidOperationException from GetAudioComponentId instead of
        // returning quietly.
        var audioComponentId = GetAudioComponentId(actionSettings);
        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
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

    /// <summary>
    /// Only the presence of the key is checked; whatever value is stored, even an empty one, is
    /// returned as is and goes on to the context lookup.
    /// </summary>
    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        {
            return audioComponentId;
        }
        throw new InvalidOperationException("AudioComponentId parameter is required for StopPlaybackPresetAction.");
    }
}
