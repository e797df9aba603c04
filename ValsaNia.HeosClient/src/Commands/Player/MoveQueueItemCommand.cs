namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to move an item in the queue from one position to another.
/// </summary>
public class MoveQueueItemCommand : HeosPlayerCommand
{
	private readonly int _sourceQueueId;
	private readonly int _destinationQueueId;
	
	/// <inheritdoc />
	public override string CommandGroup => "player";
	/// <inheritdoc />
	public override string CommandName => "move_queue_item";

	/// <summary>
	/// Initializes a new instance of the <see cref="MoveQueueItemCommand"/> class.
	/// </summary>
	/// <param name="playerId">The player ID.</param>
	/// <param name="sourceQueueId">The queue ID of the item to move.</param>
	/// <param name="destinationQueueId">The queue ID of the destination position.</param>
	public MoveQueueItemCommand(long playerId, int sourceQueueId, int destinationQueueId) : base(playerId)
	{
		_sourceQueueId = sourceQueueId;
		_destinationQueueId = destinationQueueId;
	}
	/// <inheritdoc />
	public override IEnumerable<KeyValuePair<string, string>> GetParameters()
	{
		// Base parameters are emitted first so the player id leads the list.
		foreach (var param in base.GetParameters())
		{
			yield return param;
		}
		// Source and destination are sent as two separate keys; passing the same id for both still
		// produces a valid command with identical values.
		yield return new KeyValuePair<string, string>("sqid", _sourceQueueId.ToString());
		yield return new KeyValuePair<string, string>("dqid", _destinationQueueId.ToString());
	}
}
