/*
 * Reports Spotify's playing state and position and lets the app seek. When the user has not
 * connected Spotify, the getters return null, so null means unknown rather than paused or position
 * zero, and SeekTo completes without sending anything. Otherwise each service task is passed
 * through WithErrorHandling with the component.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

internal class SpotifyPlaybackPositionControlCapability(
	SpotifyAudioComponent spotifyAudioComponent,
	ISpotifyService spotifyService
) : IPlaybackPositionControlCapability
{
	public string AudioComponentId => spotifyAudioComponent.Id;

	public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

	public Task<bool?> IsPlaying()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.FromResult<bool?>(null);
		return spotifyService.IsPlaying().WithErrorHandling(spotifyAudioComponent);
	}

	public Task<int?> GetPosition()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.FromResult<int?>(null);
		return spotifyService.GetPosition().WithErrorHandling(spotifyAudioComponent);
	}

	public Task SeekTo(int positionInSeconds)
	{
		if (!spotifyService.IsAuthenticated)
			return Task.CompletedTask;
		// The value is forwarded unchanged, so callers pass seconds.
		return spotifyService.SeekTo(positionInSeconds).WithErrorHandling(spotifyAudioComponent);
	}
}
