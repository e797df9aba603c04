namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to play a stream/media from a source.
/// </summary>
public class PlayStreamCommand : HeosCommand
{
    private readonly long _playerId;
    private readonly long _sourceId;
    private readonly string? _containerId;
    private readonly string? _mediaId;
    private readonly string? _name;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "play_stream";

    /// <summary>
    /// Initializes a new instance of the <see cref="PlayStreamCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="sourceId">The source ID.</param>
    /// <param name="containerId">The container ID (album, folder, etc.).</param>
    /// <param name="mediaId">The media ID (specific track).</param>
    /// <param name="name">Optional name for the stream.</param>
    public PlayStreamCommand(long playerId, long sourceId, string? containerId = null, 
        string? mediaId = null, string? name = null)
    {
        _playerId = playerId;
        _sourceId = sourceId;
        _containerId = containerId;
        _mediaId = mediaId;
        _name = name;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Player and source ids are always sent and come first.
        yield return new KeyValuePair<string, string>("pid", _playerId.ToString());
        yield return new KeyValuePair<string, string>("sid", _sourceId.ToString());
        // Null and empty ids are both omitted rather than sent as blank values, so a call with
        // only player and source sends just pid and sid.
        if (!string.IsNullOrEmpty(_containerId))
        {
            yield return new KeyValuePair<string, string>("cid", _containerId);
        }
        if (!string.IsNullOrEmpty(_mediaId))
        {
            yield return new KeyValuePair<string, string>("mid", _mediaId);
        }
        // The name is likewise left out when null or empty.
        if (!string.IsNullOrEmpty(_name))
        {
            yield return new KeyValuePair<string, string>("name", _name);
        }
    }
}
