namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to get the playback queue for a player.
/// </summary>
public class GetQueueCommand : HeosPlayerCommand
{
    private readonly int _start;
    private readonly int _end;
    
    /// <inheritdoc />
    public override string CommandGroup => "player";
    /// <inheritdoc />
    public override string CommandName => "get_queue";

    /// <summary>
    /// Initializes a new instance of the <see cref="GetQueueCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="start">The starting index (default: 0).</param>
    /// <param name="end">The ending index (default: 100).</param>
    public GetQueueCommand(long playerId, int start = 0, int end = 100) : base(playerId)
    {
        _start = start;
        _end = end;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }
        // Both bounds are sent exactly as given, unlike SearchCommand which derives its end from a
        // count; with the defaults the range is "0,100".
        yield return new KeyValuePair<string, string>("range", $"{_start},{_end}");
    }
}
