namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to get the current group volume level.
/// </summary>
public class GetGroupVolumeCommand : HeosGroupCommand
{
	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "get_volume";

	/// <summary>
	/// Initializes a new instance of the <see cref="GetGroupVolumeCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	public GetGroupVolumeCommand(long groupId) : base(groupId)
	{
	}
}
