/*
 * Queries the playing state and position, both nullable, and seeks to a position given in whole
 * seconds.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;

public interface IPlaybackPositionControlCapability : ICapability
{
    Task<bool?> IsPlaying();
    Task<int?> GetPosition();
    Task SeekTo(int positionInSeconds);
}
