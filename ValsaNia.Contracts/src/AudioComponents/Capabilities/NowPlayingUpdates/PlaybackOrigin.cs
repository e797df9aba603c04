/*
 * Source of playback: Unknown, or the ValsaNia stream.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;

public enum PlaybackOrigin
{
    Unknown,
    ValsaNiaStream
}
