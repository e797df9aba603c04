namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to play the previous track in the queue.
/// </summary>
public class PlayPreviousCommand : HeosPlayerCommand
{
	/// <inheritdoc />
	public override string CommandGroup => "player";
	/// <inheritdoc />
	public override string CommandName => "play_previous";

	/// <summary>
	/// Initializes a new instance of the <see cref="PlayPreviousCommand"/> class.
	/// </summary>
	/// <param name="playerId">The player ID.</param>
	public PlayPreviousCommand(long playerId) : base(playerId)
	{
	}
}
