namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// The <c>aid</c> argument to <c>browse/add_to_queue</c>.
/// </summary>
public enum AddToQueueOption
{
    /// <summary>Play the added item now.</summary>
    PlayNow = 1,
    /// <summary>Insert immediately after the currently playing track.</summary>
    PlayNext = 2,
    /// <summary>Append to the end of the queue.</summary>
    AddToEnd = 3,
    /// <summary>Replace the queue and play the added item.</summary>
    ReplaceAndPlay = 4
}
