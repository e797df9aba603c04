namespace ValsaNia.HeosClient.Commands;

/// <summary>
/// Base class for player-related commands that require a player ID.
/// </summary>
public abstract class HeosPlayerCommand : HeosCommand
{
    /// <summary>
    /// Gets the player ID for the command.
    /// </summary>
    public long PlayerId { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeosPlayerCommand"/> class.
    /// </summary>
    /// <param name="playerId">The target player ID.</param>
    protected HeosPlayerCommand(long playerId)
    {
        PlayerId = playerId;
    }

    /// <summary>
    /// Gets the command parameters including the player ID.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Overrides extending this should yield from base first so pid stays included.
        // long.ToString uses current culture, though integers carry no separators, e.g. 42 gives
        // "42".
        yield return new KeyValuePair<string, string>("pid", PlayerId.ToString());
    }
}
