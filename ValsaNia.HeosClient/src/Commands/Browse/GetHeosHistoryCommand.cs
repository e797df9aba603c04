namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to browse HEOS device history (source_id = 1026).
/// </summary>
public class GetHeosHistoryCommand : HeosCommand
{
    /// <summary>
    /// A fixed source id selects history; only sid is sent.
    /// </summary>
    private const long HeosHistorySourceId = 1026;

    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "browse";

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("sid", HeosHistorySourceId.ToString());
    }
}
