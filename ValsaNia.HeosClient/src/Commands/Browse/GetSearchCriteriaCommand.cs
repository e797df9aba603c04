namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to get available search criteria for a music source.
/// </summary>
public class GetSearchCriteriaCommand : HeosCommand
{
    private readonly long _sourceId;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "get_search_criteria";

    /// <summary>
    /// Initializes a new instance of the <see cref="GetSearchCriteriaCommand"/> class.
    /// </summary>
    /// <param name="sourceId">The source ID.</param>
    public GetSearchCriteriaCommand(long sourceId)
    {
        _sourceId = sourceId;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Criteria are per source, and the ids returned feed the scid of a later search.
        yield return new KeyValuePair<string, string>("sid", _sourceId.ToString());
    }
}
