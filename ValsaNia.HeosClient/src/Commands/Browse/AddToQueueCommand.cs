namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to add media to the playback queue.
/// </summary>
public class AddToQueueCommand : HeosCommand
{
    private readonly long _playerId;
    private readonly long _sourceId;
    private readonly string _containerId;
    private readonly string? _mediaId;
    private readonly AddToQueueOption _addCriteria;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "add_to_queue";

    /// <summary>
    /// Initializes a new instance of the <see cref="AddToQueueCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="sourceId">The source ID.</param>
    /// <param name="containerId">The container ID (album, playlist, etc.).</param>
    /// <param name="addCriteria">When to add the media (play now, play next, add to end).</param>
    /// <param name="mediaId">Optional media ID for specific track.</param>
    public AddToQueueCommand(long playerId, long sourceId, string containerId, 
        AddToQueueOption addCriteria = AddToQueueOption.PlayNow, string? mediaId = null)
    {
        _playerId = playerId;
        _sourceId = sourceId;
        _containerId = containerId;
        _addCriteria = addCriteria;
        _mediaId = mediaId;
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("pid", _playerId.ToString());
        yield return new KeyValuePair<string, string>("sid", _sourceId.ToString());
        // The container id is always sent, even if null or empty.
        yield return new KeyValuePair<string, string>("cid", _containerId);
        // Without a media id the whole container is queued; an empty string counts the same as
        // null.
        if (!string.IsNullOrEmpty(_mediaId))
        {
            yield return new KeyValuePair<string, string>("mid", _mediaId);
        }
        // The option is sent as its underlying integer, so the enum's numeric values must match
        // what the device expects.
        yield return new KeyValuePair<string, string>("aid", ((int)_addCriteria).ToString());
    }
}
