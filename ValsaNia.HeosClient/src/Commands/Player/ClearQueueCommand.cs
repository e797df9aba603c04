namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to clear the playback queue.
/// </summary>
public class ClearQueueCommand : HeosPlayerCommand
{
    /// <inheritdoc />
    public override string CommandGroup => "player";
    /// <inheritdoc />
    public override string CommandName => "clear_queue";

    /// <summary>
    /// Initializes a new instance of the <see cref="ClearQueueCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    public ClearQueueCommand(long playerId) : base(playerId)
    {
    }
}
