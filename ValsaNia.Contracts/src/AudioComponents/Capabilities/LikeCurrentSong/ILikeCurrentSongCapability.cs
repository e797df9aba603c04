/*
 * Contract for a capability that marks the currently playing song as liked.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;

using System.Threading.Tasks;

public interface ILikeCurrentSongCapability : ICapability
{
    Task LikeCurrentSong();
}
