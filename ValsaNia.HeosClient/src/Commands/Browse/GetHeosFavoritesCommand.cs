namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to browse HEOS device favorites (source_id = 1028).
/// </summary>
public class GetHeosFavoritesCommand : HeosCommand
{
    /// <summary>
    /// These browse commands differ only by this fixed source id.
    /// </summary>
    private const long HeosFavoritesSourceId = 1028;

    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "browse";

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("sid", HeosFavoritesSourceId.ToString());
    }
}
