/*
 * Capability returning a CurrentTrackInfo that describes what the component is playing now.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;

public interface INowPlayingUpdatesCapability : ICapability
{
    Task<CurrentTrackInfo> GetWhatsNowPlaying();
}
