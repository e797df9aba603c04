/*
 * Forwards play, pause, stop, next-track and previous-track commands to the Spotify service for
 * the owning Spotify audio component. Each command first checks authentication and, when the user
 * has not connected Spotify, returns an already completed task, so callers can await it and
 * nothing is sent. Otherwise the service task is passed through WithErrorHandling with the
 * component. No state is kept between calls.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Infrastructure;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

internal class SpotifyPlaybackControlCapability(
	SpotifyAudioComponent spotifyAudioComponent,
	ISpotifyService spotifyService
) : IPlaybackControlCapability
{
	public string AudioComponentId => spotifyAudioComponent.Id;

	public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

	/// <summary>
	/// Returns the wrapped task without awaiting it, so the caller's await completes when the
	/// service call does.
	/// </summary>
	public Task Play()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.CompletedTask;
		return spotifyService.Play().WithErrorHandling(spotifyAudioComponent);
	}

	public Task Pause()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.CompletedTask;
		return spotifyService.Pause().WithErrorHandling(spotifyAudioComponent);
	}

	public Task Stop()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.CompletedTask;
		return spotifyService.Stop().WithErrorHandling(spotifyAudioComponent);
	}

	public Task NextTrack()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.CompletedTask;
		return spotifyService.NextTrack().WithErrorHandling(spotifyAudioComponent);
	}

	public Task PreviousTrack()
	{
		if (!spotifyService.IsAuthenticated)
			return Task.CompletedTask;
		return spotifyService.PreviousTrack().WithErrorHandling(spotifyAudioComponent);
	}
}
