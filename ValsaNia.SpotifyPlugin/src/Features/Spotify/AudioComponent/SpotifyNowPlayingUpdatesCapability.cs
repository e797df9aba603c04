using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

/// <summary>
/// Publishes now-playing changes for the Spotify component; Connect and Disconnect must be paired
/// so the handler is attached at most once.
/// </summary>
internal class SpotifyNowPlayingUpdatesCapability(
	SpotifyAudioComponent spotifyAudioComponent,
	ISpotifyService spotifyService,
	INotificationService notificationService
) : INowPlayingUpdatesCapability, ISpotifyAudioComponentCapability
{
	public string AudioComponentId => spotifyAudioComponent.Id;

	public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

	public async Task<CurrentTrackInfo?> GetWhatsNowPlaying()
	{
		// Don't return any state if Spotify OAuth isn't configured — user must connect first
		if (!spotifyService.IsAuthenticated)
			return null;

		var info = await spotifyService
			.GetCurrentTrackAsync()
			.WithErrorHandling(spotifyAudioComponent)
			.ConfigureAwait(false);

		// No track data (error suppressed by WithErrorHandling, or no active playback session)
		// — return a source-only state instead.
		if (info is null)
			info = await CreateSourceOnlyStateAsync().ConfigureAwait(false);

		return info;
	}

	public void Connect()
	{
		spotifyService.CurrentTrackChanged += OnCurrentTrackChanged;
	}

	public void Disconnect()
	{
		spotifyService.CurrentTrackChanged -= OnCurrentTrackChanged;
	}

	private void OnCurrentTrackChanged(object? sender, CurrentTrackInfo? currentTrackInfo)
	{
		// Fire-and-forget because event handlers are synchronous; a fault in
		// PublishCurrentStateAsync is not observed here.
		_ = PublishCurrentStateAsync(currentTrackInfo);
	}

	private async Task PublishCurrentStateAsync(CurrentTrackInfo? currentTrackInfo)
	{
		// A null track from the service is replaced with a source-only state, so subscribers
		// always receive a non-null state.
		var state = currentTrackInfo ?? await CreateSourceOnlyStateAsync().ConfigureAwait(false);

		await notificationService.Notify(
			new NowPlayingChangedNotification(AudioComponentId, state)
		);
	}

	/// <summary>
	/// Returns a minimal state (no track) so the app knows Spotify is the logged-in source.
	/// </summary>
	private async Task<CurrentTrackInfo> CreateSourceOnlyStateAsync()
	{
		// If IsPlaying fails or returns null, the state reports not playing rather than failing
		// the whole update.
		var isPlaying = await spotifyService
			.IsPlaying()
			.WithErrorHandling(spotifyAudioComponent)
			.ConfigureAwait(false);

		// Empty title and artist strings mark the state as having no track while still naming
		// Spotify as the source.
		return new CurrentTrackInfo("", "", false, isPlaying ?? false)
		{
			Source = "Spotify",
			SourceTransport = AudioSourceTransport.Network,
		};
	}
}
