/*
 * Moves one chosen music player to the next track when a preset runs. The device id comes from the
 * settings' AudioComponentId parameter. Execute looks that id up among the context's connected
 * components, then asks the capabilities resolver for playback control. A missing parameter
 * throws, while a disconnected device or one without playback control ends the action quietly with
 * no exception.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>
/// Skips to the next track using IPlaybackControlCapability with AudioComponentId parameter.
/// </summary>
internal class SkipToNextTrackPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    : IAudioComponentSpecificPresetAction
{
    public const string AudioComponentIdParameterName = "AudioComponentId";

    public string Id => "SkipToNextTrackPresetAction";
    public string DisplayName => "Skip to Next Track";
    public string Description => "Skip to the next track on the music player when the Preset is activated";
    public string Category => "Music Player";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        var componentId = GetAudioComponentId(actionSettings);
        if (!context.Components.TryGetValue(componentId, out var component))
        {
            // Component not connected, skip execution
            return;
        }

        var playbackControl = capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IPlaybackControlCapability>();

        if (playbackControl is null)
        {
            // Component doesn't support playback control, skip execution
            return;
        }

        // Awaited, so any exception raised by the device's playback control propagates out of
        // Execute.
        await playbackControl.NextTrack();
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        // Only the key's presence is checked. A blank id is returned as it is and goes on to the
        // component lookup.
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var id))
        {
            return id;
        }

        throw new InvalidOperationException("AudioComponentId parameter is required for SkipToNextTrackPresetAction.");
    }
}
