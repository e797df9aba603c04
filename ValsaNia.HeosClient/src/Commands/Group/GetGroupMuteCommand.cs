namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to get the current mute state of a group.
/// </summary>
public class GetGroupMuteCommand : HeosGroupCommand
{
	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "get_mute";

	/// <summary>
	/// Initializes a new instance of the <see cref="GetGroupMuteCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	public GetGroupMuteCommand(long groupId) : base(groupId)
	{
	}
}
