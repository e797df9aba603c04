namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to play a track from the queue.
/// </summary>
public class PlayQueueCommand : HeosPlayerCommand
{
    private readonly int _queueId;
    
    /// <inheritdoc />
    public override string CommandGroup => "player";
    /// <inheritdoc />
    public override string CommandName => "play_queue";

    /// <summary>
    /// Initializes a new instance of the <see cref="PlayQueueCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="queueId">The queue ID to play.</param>
    public PlayQueueCommand(long playerId, int queueId) : base(playerId)
    {
        // No range check is made here, so zero or negative ids are passed through unchanged.
        _queueId = queueId;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }
        // Rendered with the current culture's integer formatting; the value identifies a queue
        // entry, not a position counted from zero.
        yield return new KeyValuePair<string, string>("qid", _queueId.ToString());
    }
}
