namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to play an input source on a player.
/// </summary>
public class PlayInputCommand : HeosCommand
{
    private readonly long _playerId;
    private readonly string _input;
    private readonly long? _sourcePlayerId;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "play_input";

    /// <summary>
    /// Initializes a new instance of the <see cref="PlayInputCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="input">The input source (e.g., "aux_in_1", "optical_in_1").</param>
    /// <param name="sourcePlayerId">Optional source player ID for multi-room scenarios.</param>
    public PlayInputCommand(long playerId, string input, long? sourcePlayerId = null)
    {
        _playerId = playerId;
        _input = input;
        _sourcePlayerId = sourcePlayerId;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("pid", _playerId.ToString());
        // spid is sent only when a source player is given, placed between pid and input.
        if (_sourcePlayerId.HasValue)
        {
            yield return new KeyValuePair<string, string>("spid", _sourcePlayerId.Value.ToString());
        }
        // The input name is sent verbatim, with no check against known input names.
        yield return new KeyValuePair<string, string>("input", _input);
    }
}
