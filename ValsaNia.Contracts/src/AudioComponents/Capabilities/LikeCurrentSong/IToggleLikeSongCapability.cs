/*
 * Capability that toggles the like state of the current song.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;

public interface IToggleLikeSongCapability : ICapability
{
    Task ToggleLikeCurrentSong();
}
