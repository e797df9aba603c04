namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to search for music in a source.
/// </summary>
public class SearchCommand : HeosCommand
{
    private readonly long _sourceId;
    private readonly string _searchString;
    private readonly int _searchCriteriaId;
    private readonly int _start;
    private readonly int _count;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "search";

    /// <summary>
    /// Initializes a new instance of the <see cref="SearchCommand"/> class.
    /// </summary>
    /// <param name="sourceId">The source ID to search in.</param>
    /// <param name="searchString">The search query.</param>
    /// <param name="searchCriteriaId">The search criteria ID.</param>
    /// <param name="start">The starting index (default: 0).</param>
    /// <param name="count">The number of results (default: 50).</param>
    public SearchCommand(long sourceId, string searchString, int searchCriteriaId, int start = 0, int count = 50)
    {
        _sourceId = sourceId;
        _searchString = searchString;
        _searchCriteriaId = searchCriteriaId;
        _start = start;
        _count = count;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("sid", _sourceId.ToString());
        // The query text is passed as given; any escaping is left to whatever serialises these
        // pairs.
        yield return new KeyValuePair<string, string>("search", _searchString);
        yield return new KeyValuePair<string, string>("scid", _searchCriteriaId.ToString());
        // The end is inclusive, so start 0 with count 50 gives "0,49"; a count of 0 gives an end
        // below the start.
        yield return new KeyValuePair<string, string>("range", $"{_start},{_start + _count - 1}");
    }
}
