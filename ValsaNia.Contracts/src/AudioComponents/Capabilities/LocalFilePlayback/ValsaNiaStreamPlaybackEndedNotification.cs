/*
 * Notification carrying only the id of the audio component whose stream playback has ended.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public sealed class ValsaNiaStreamPlaybackEndedNotification(string audioComponentId) : INotification
{
    public string AudioComponentId { get; } = audioComponentId;
}
