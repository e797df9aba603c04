using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public interface IValsaNiaStreamPlaybackRegistry
{
    /// <summary>
    /// Feeds observed device playback in and returns track info to show instead, or null.
    /// </summary>
    CurrentTrackInfo? ObserveDevicePlayback(string audioComponentId, ValsaNiaStreamPlaybackObservation observation);
    /// <summary>
    /// Null when no stream session overrides what the device reports.
    /// </summary>
    CurrentTrackInfo? GetNowPlayingOverride(string audioComponentId);
    /// <summary>
    /// fullQueue asks for the whole queue rather than a short view; null means no override.
    /// </summary>
    QueueState? GetQueueStateOverride(string audioComponentId, bool fullQueue = false);
    /// <summary>
    /// False when no stream session covers the component; true with a null target when there is no
    /// track in that direction (the step is handled and nothing is played).
    /// </summary>
    bool TryGetNavigationTarget(string audioComponentId, ValsaNiaStreamNavigationDirection direction, out ValsaNiaStreamNavigationTarget target);
}
