namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to get information about a specific group.
/// </summary>
public class GetGroupInfoCommand : HeosGroupCommand
{
	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "get_group_info";

	/// <summary>
	/// Initializes a new instance of the <see cref="GetGroupInfoCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	public GetGroupInfoCommand(long groupId) : base(groupId)
	{
	}
}
