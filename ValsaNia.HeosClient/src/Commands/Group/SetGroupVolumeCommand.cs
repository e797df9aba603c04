namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to set the volume level of a group.
/// </summary>
public class SetGroupVolumeCommand : HeosGroupCommand
{
	private readonly int _level;
	
	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "set_volume";

	/// <summary>
	/// Initializes a new instance of the <see cref="SetGroupVolumeCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	/// <param name="level">The volume level (0-100).</param>
	public SetGroupVolumeCommand(long groupId, int level) : base(groupId)
	{
		// Out-of-range levels are silently pinned rather than rejected, e.g. 150 becomes 100 and
		// -5 becomes 0.
		_level = Math.Clamp(level, 0, 100);
	}
	/// <inheritdoc />
	public override IEnumerable<KeyValuePair<string, string>> GetParameters()
	{
		foreach (var param in base.GetParameters())
		{
			yield return param;
		}
		yield return new KeyValuePair<string, string>("level", _level.ToString());
	}
}
