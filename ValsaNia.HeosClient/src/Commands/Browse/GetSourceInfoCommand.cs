namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to get information about a specific music source.
/// </summary>
public class GetSourceInfoCommand : HeosCommand
{
    private readonly long _sourceId;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "get_source_info";

    /// <summary>
    /// Initializes a new instance of the <see cref="GetSourceInfoCommand"/> class.
    /// </summary>
    /// <param name="sourceId">The source ID.</param>
    public GetSourceInfoCommand(long sourceId)
    {
        _sourceId = sourceId;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Source info needs only the source id; no player or group id is sent.
        yield return new KeyValuePair<string, string>("sid", _sourceId.ToString());
    }
}
