namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

public enum PlaybackAction
{
    /// <summary>Starts playback immediately, replacing whatever is playing.</summary>
    PlayNow,
    /// <summary>Queues the item to play right after the current track.</summary>
    PlayNext,
    /// <summary>Appends the item to the end of the queue.</summary>
    AddToQueue
}
