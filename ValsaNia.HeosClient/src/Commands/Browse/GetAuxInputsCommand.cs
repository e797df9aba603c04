namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to browse HEOS Aux inputs (source_id = 1027).
/// </summary>
public class GetAuxInputsCommand : HeosCommand
{
    /// <summary>
    /// A fixed source id selects aux inputs; only sid is sent.
    /// </summary>
    private const long AuxInputsSourceId = 1027;

    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "browse";

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
            yield return new KeyValuePair<string, string>("sid", AuxInputsSourceId.ToString());
    }
}
