namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to retrieve all multi-room groups.
/// </summary>
public class GetGroupsCommand : HeosCommand
{
    /// <inheritdoc />
    public override string CommandGroup => "group";
    /// <inheritdoc />
    public override string CommandName => "get_groups";
}
