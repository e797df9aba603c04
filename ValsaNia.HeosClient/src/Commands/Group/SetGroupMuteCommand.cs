namespace ValsaNia.HeosClient.Commands.Group;

/// <summary>
/// Command to set the mute state of a group.
/// </summary>
public class SetGroupMuteCommand : HeosGroupCommand
{
	private readonly bool _mute;
	
	/// <inheritdoc />
	public override string CommandGroup => "group";
	/// <inheritdoc />
	public override string CommandName => "set_mute";

	/// <summary>
	/// Initializes a new instance of the <see cref="SetGroupMuteCommand"/> class.
	/// </summary>
	/// <param name="groupId">The group ID.</param>
	/// <param name="mute">True to mute, false to unmute.</param>
	public SetGroupMuteCommand(long groupId, bool mute) : base(groupId)
	{
		_mute = mute;
	}
	/// <inheritdoc />
	public override IEnumerable<KeyValuePair<string, string>> GetParameters()
	{
		foreach (var param in base.GetParameters())
		{
			yield return param;
		}
		// The device takes "on" or "off" rather than true or false, so the bool is translated
		// here.
		yield return new KeyValuePair<string, string>("state", _mute ? "on" : "off");
	}
}
