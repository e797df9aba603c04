/*
 * Bridges Spotify's queue to the app's queue interface. Reads go straight to the service. Shuffle,
 * repeat and skip-to-track each call the service and then re-read the queue to publish
 * QueueChangedNotification. Connect also subscribes to track changes, so a new track republishes
 * the queue. Editing methods throw NotSupportedException, in line with SupportsQueueEditing being
 * false. Calls made before the user connects Spotify return null or do nothing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

/// <summary>
/// Read-only queue capability for Spotify Connect.
/// Queue editing (move/remove/clear/save) is not supported.
/// Exposes shuffle, repeat mode cycling and skipping to a queued track.
/// </summary>
internal class SpotifyQueueCapability(
	SpotifyAudioComponent spotifyAudioComponent,
	ISpotifyService spotifyService,
	INotificationService notificationService
) : IQueueCapability, ISpotifyAudioComponentCapability
{
	public string AudioComponentId => spotifyAudioComponent.Id;

	public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

	public bool SupportsQueueEditing => false;

	public Task<QueueState?> GetQueueStateAsync()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.FromResult<QueueState?>(null);
		return spotifyService
			.GetQueueStateAsync()
			.WithErrorHandling(spotifyAudioComponent);
	}

	/// <summary>
	/// Uses the same service call as GetQueueStateAsync, so both return the same data.
	/// </summary>
	public Task<QueueState?> GetFullQueueStateAsync()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.FromResult<QueueState?>(null);
		return spotifyService
			.GetQueueStateAsync()
			.WithErrorHandling(spotifyAudioComponent);
	}

	public async Task ToggleShuffleAsync()
	{
		if (!spotifyService.IsAuthenticated)
			return;
		await spotifyService
			.ToggleShuffleAsync()
			.WithErrorHandling(spotifyAudioComponent);
		await NotifyQueueChanged();
	}

	public async Task CycleRepeatModeAsync()
	{
		if (!spotifyService.IsAuthenticated)
			return;
		await spotifyService
			.CycleRepeatModeAsync()
			.WithErrorHandling(spotifyAudioComponent);
		await NotifyQueueChanged();
	}

	public Task MoveTrackAsync(int fromPosition, int toPosition)
	{
		// The throw happens synchronously, before any task is returned.
		throw new NotSupportedException("Queue editing is not available for Spotify Connect.");
	}

	public Task RemoveTrackAsync(string queueId)
	{
		throw new NotSupportedException("Queue editing is not available for Spotify Connect.");
	}

	public Task ClearQueueAsync()
	{
		throw new NotSupportedException("Queue editing is not available for Spotify Connect.");
	}

	public Task SaveQueueAsPlaylistAsync(string name)
	{
		throw new NotSupportedException(
			"Saving queue as playlist is not available for Spotify Connect."
		);
	}

	public async Task PlayTrackAtPositionAsync(string queueId)
	{
		if (!spotifyService.IsAuthenticated)
			return;
		// This check runs after the authentication check, so an invalid id from an unconnected
		// user returns silently. Only track URIs pass: "spotify:episode:..." is rejected.
		if (string.IsNullOrEmpty(queueId) || !queueId.StartsWith("spotify:track:"))
			throw new ArgumentException("Invalid Spotify track URI.", nameof(queueId));

		await spotifyService
			.SkipToTrackInQueueAsync(queueId)
			.WithErrorHandling(spotifyAudioComponent);
		// Re-reads the queue after the skip so listeners see the new current track.
		await NotifyQueueChanged();
	}

	public void Connect()
	{
		spotifyService.CurrentTrackChanged += OnCurrentTrackChanged;
	}

	public void Disconnect()
	{
		spotifyService.CurrentTrackChanged -= OnCurrentTrackChanged;
	}

	private void OnCurrentTrackChanged(object? sender, CurrentTrackInfo? e)
	{
		// Ignores the track info and refetches the whole queue. The task is discarded, so failures
		// surface only through SpotifyErrorOccured inside NotifyQueueChanged.
		_ = NotifyQueueChanged();
	}

	private async Task NotifyQueueChanged()
	{
		try
		{
			var queueState = await spotifyService.GetQueueStateAsync();
			// A null queue state publishes nothing.
			if (queueState != null)
			{
				await notificationService.Notify(
					new QueueChangedNotification(AudioComponentId, queueState)
				);
			}
		}
		catch (Exception ex)
		{
			// Exceptions from the fetch or from the queue notification are reported here. If this
			// Notify also throws, the exception goes to the returned task.
			await notificationService.Notify(new SpotifyErrorOccured(ex));
		}
	}
}
