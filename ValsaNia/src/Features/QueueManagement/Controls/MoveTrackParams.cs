namespace ValsaNia.Features.QueueManagement.Controls;

/// <summary>
/// Parameters for moving a track in the queue.
/// </summary>
public class MoveTrackParams
{
    /// <summary>
    /// The current position of the track being moved.
    /// </summary>
    public int FromPosition { get; init; }

    /// <summary>
    /// The target position for the track.
    /// </summary>
    public int ToPosition { get; init; }
}
