namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to browse HEOS device playlists (source_id = 1025).
/// </summary>
public class GetHeosPlaylistsCommand : HeosCommand
{
    /// <summary>
    /// A fixed source id selects playlists; no range or container is sent.
    /// </summary>
    private const long HeosPlaylistsSourceId = 1025;

    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "browse";

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("sid", HeosPlaylistsSourceId.ToString());
    }
}
