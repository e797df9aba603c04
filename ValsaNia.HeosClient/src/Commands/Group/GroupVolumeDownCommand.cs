namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to decrease the group volume by a step amount.
/// </summary>
public class GroupVolumeDownCommand : HeosGroupCommand
{
	private readonly int _step;

	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "volume_down";

	/// <summary>
	/// Initializes a new instance of the <see cref="GroupVolumeDownCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	/// <param name="step">The volume step amount (default: 5).</param>
	public GroupVolumeDownCommand(long groupId, int step = 5) : base(groupId)
	{
		// Same pinning as the up command: a step of 0 still lowers by 1, and 25 lowers by 10.
		_step = Math.Clamp(step, 1, 10);
	}
	/// <inheritdoc />
	public override IEnumerable<KeyValuePair<string, string>> GetParameters()
	{
		foreach (var param in base.GetParameters())
		{
			yield return param;
		}
		yield return new KeyValuePair<string, string>("step", _step.ToString());
	}
}
