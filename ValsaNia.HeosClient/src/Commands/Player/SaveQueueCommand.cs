namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to save the current queue to a media server as a playlist.
/// </summary>
public class SaveQueueCommand : HeosCommand
{
	/// <summary>
	/// This derives from HeosCommand rather than the player base, so the player id is emitted by
	/// hand below.
	/// </summary>
	private readonly long _playerId;
	private readonly string _name;
	
	/// <inheritdoc />
	public override string CommandGroup => "player";
	/// <inheritdoc />
	public override string CommandName => "save_queue";

	/// <summary>
	/// Initializes a new instance of the <see cref="SaveQueueCommand"/> class.
	/// </summary>
	/// <param name="playerId">The player ID.</param>
	/// <param name="name">The name for the saved playlist.</param>
	public SaveQueueCommand(long playerId, string name)
	{
		_playerId = playerId;
		_name = name;
	}
	/// <inheritdoc />
	public override IEnumerable<KeyValuePair<string, string>> GetParameters()
	{
		yield return new KeyValuePair<string, string>("pid", _playerId.ToString());
		// The name is sent as given, including null or empty.
		yield return new KeyValuePair<string, string>("name", _name);
	}
}
