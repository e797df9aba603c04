namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to remove one or more items from the queue.
/// </summary>
public class RemoveFromQueueCommand : HeosPlayerCommand
{
	private readonly int[] _queueIds;
	
	/// <inheritdoc />
	public override string CommandGroup => "player";
	/// <inheritdoc />
	public override string CommandName => "remove_from_queue";

	/// <summary>
	/// Initializes a new instance of the <see cref="RemoveFromQueueCommand"/> class.
	/// </summary>
	/// <param name="playerId">The player ID.</param>
	/// <param name="queueIds">The queue IDs to remove (comma-separated).</param>
	public RemoveFromQueueCommand(long playerId, params int[] queueIds) : base(playerId)
	{
		// The params array is stored without copying, so later changes by the caller alter the
		// sent ids.
		_queueIds = queueIds;
	}
	/// <inheritdoc />
	public override IEnumerable<KeyValuePair<string, string>> GetParameters()
	{
		foreach (var param in base.GetParameters())
		{
			yield return param;
		}
		// Ids are joined with commas, e.g. 3, 7, 9 becomes "3,7,9"; an empty call yields an empty
		// value and a null array would throw here.
		yield return new KeyValuePair<string, string>("qid", string.Join(",", _queueIds));
	}
}
