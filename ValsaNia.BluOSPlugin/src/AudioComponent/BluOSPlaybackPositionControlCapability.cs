/*
 * Reports whether a BluOS player is playing and how far into the track it is, and seeks within the
 * track. Each call reads from or writes to the device directly. Every method returns null or does
 * nothing when the player is unavailable.
 */
using Blu4Net;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

public class BluOSPlaybackPositionControlCapability : IPlaybackPositionControlCapability
{
    private readonly BluOSAudioComponent _bluOSAudioComponent;

    public BluOSPlaybackPositionControlCapability(BluOSAudioComponent bluOSAudioComponent)
    {
        _bluOSAudioComponent = bluOSAudioComponent;
    }

    public string AudioComponentId => _bluOSAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task<bool?> IsPlaying()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return null;

        var state = await bluPlayer.GetState().WithErrorHandling(_bluOSAudioComponent);
        // Unknown is reported as null, which keeps it distinct from a definite false for other
        // non-playing states.
        if (state == PlayerState.Unknown)
            return null;

        return state == PlayerState.Playing || state == PlayerState.Streaming;
    }

    public async Task<int?> GetPosition()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return null;

        var playPosition = await bluPlayer.GetPosition().WithErrorHandling(_bluOSAudioComponent);
        if (playPosition == null)
            return null;

        // Convert.ToInt32 rounds to the nearest whole number with ties going to even, so 12.5
        // seconds gives 12 and 13.5 gives 14.
        return Convert.ToInt32(playPosition.Elapsed.TotalSeconds);
    }

    public Task SeekTo(int positionInSeconds)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return Task.CompletedTask;

        // Returns the wrapped task directly instead of awaiting it.
        return bluPlayer.Seek(TimeSpan.FromSeconds(positionInSeconds)).WithErrorHandling(_bluOSAudioComponent);
    }
}
