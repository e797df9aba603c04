namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to play the next track in the queue.
/// </summary>
public class PlayNextCommand : HeosPlayerCommand
{
	/// <inheritdoc />
	public override string CommandGroup => "player";
	/// <inheritdoc />
	public override string CommandName => "play_next";

	/// <summary>
	/// Initializes a new instance of the <see cref="PlayNextCommand"/> class.
	/// </summary>
	/// <param name="playerId">The player ID.</param>
	public PlayNextCommand(long playerId) : base(playerId)
	{
	}
}
