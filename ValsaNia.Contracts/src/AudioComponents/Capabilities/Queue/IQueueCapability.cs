namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;

public interface IQueueCapability : ICapability
{
    /// <summary>
    /// When false, the editing methods below should not be offered.
    /// </summary>
    bool SupportsQueueEditing { get; }
    /// <summary>
    /// The regular queue view; GetFullQueueStateAsync returns the whole queue.
    /// </summary>
    Task<QueueState> GetQueueStateAsync();
    Task<QueueState> GetFullQueueStateAsync();
    /// <summary>
    /// Shuffle flips on or off with each call.
    /// </summary>
    Task ToggleShuffleAsync();
    /// <summary>
    /// Steps through the repeat modes on each call.
    /// </summary>
    Task CycleRepeatModeAsync();

    /// <summary>
    /// Moves by position while removing and playing go by queue id.
    /// </summary>
    Task MoveTrackAsync(int fromPosition, int toPosition);
    Task RemoveTrackAsync(string queueId);
    Task ClearQueueAsync();
    Task SaveQueueAsPlaylistAsync(string name);
    /// <summary>Plays the queue item with the given queue ID, identified the way
    /// <see cref="GetFullQueueStateAsync"/> and <see cref="RemoveTrackAsync"/> identify it.</summary>
    Task PlayTrackAtPositionAsync(string queueId);
}
