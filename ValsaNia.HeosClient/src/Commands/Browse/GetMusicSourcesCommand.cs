namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to get the list of available music sources (inputs).
/// </summary>
public class GetMusicSourcesCommand : HeosCommand
{
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "get_music_sources";
}
