/*
 * Notification pairing an audio component id with a CurrentTrackInfo, both exposed read-only; the
 * CurrentTrackInfo object itself still has public setters.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;

public class NowPlayingChangedNotification(
    string audioComponentId,
    CurrentTrackInfo currentTrackInfo) : INotification
{
    public string AudioComponentId { get; } = audioComponentId;

    public CurrentTrackInfo CurrentTrackInfo { get; } = currentTrackInfo;
}
