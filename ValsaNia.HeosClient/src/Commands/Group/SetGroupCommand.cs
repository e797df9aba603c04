namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to configure multi-room groups.
/// </summary>
public class SetGroupCommand : HeosCommand
{
    private readonly IReadOnlyList<long> _playerIds;
    
    /// <inheritdoc />
    public override string CommandGroup => "group";
    /// <inheritdoc />
    public override string CommandName => "set_group";

    /// <summary>
    /// Initializes a new instance of the <see cref="SetGroupCommand"/> class.
    /// Creates or updates a group with the specified player IDs.
    /// </summary>
    /// <param name="playerIds">The player IDs to include in the group. First player is the group leader.</param>
    public SetGroupCommand(params long[] playerIds)
    {
        // The array is held by reference; a caller mutating it afterwards changes what is sent.
        _playerIds = playerIds;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Order is preserved in the joined list, so the first id, the intended leader, stays
        // first, e.g. "5,2,9".
        var pidList = string.Join(",", _playerIds);
        yield return new KeyValuePair<string, string>("pid", pidList);
    }
}
