namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to increase the group volume by a step amount.
/// </summary>
public class GroupVolumeUpCommand : HeosGroupCommand
{
	private readonly int _step;

	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "volume_up";

	/// <summary>
	/// Initializes a new instance of the <see cref="GroupVolumeUpCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	/// <param name="step">The volume step amount (default: 5).</param>
	public GroupVolumeUpCommand(long groupId, int step = 5) : base(groupId)
	{
		// Steps are pinned to 1 through 10, so 0 becomes 1 and 25 becomes 10; the default 5 passes
		// unchanged.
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
