namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to toggle the mute state of a group.
/// </summary>
public class ToggleGroupMuteCommand : HeosGroupCommand
{
	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "toggle_mute";

	/// <summary>
	/// Initializes a new instance of the <see cref="ToggleGroupMuteCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	public ToggleGroupMuteCommand(long groupId) : base(groupId)
	{
	}
}
