namespace ValsaNia.HeosClient.Models;

/// <summary>
/// Transport state of the current queue.
/// </summary>
public enum PlayState
{
    /// <summary>Playback is in progress.</summary>
    Play,
    /// <summary>Playback is paused.</summary>
    Pause,
    /// <summary>The queue is stopped.</summary>
    Stop
}
