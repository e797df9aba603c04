/*
 * Toggles the liked state of the currently playing song through the Spotify service. It then reads
 * the current track again and publishes it as a NowPlayingChangedNotification under this
 * component's id, so listeners get the state after the change. The read must come after the
 * toggle; reading first would publish the old state. An exception in either step is reported as an
 * error notification by the task extensions and not thrown.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

public class SpotifyToggleLikeSongCapability(
    SpotifyAudioComponent spotifyAudioComponent,
    ISpotifyService spotifyService,
    INotificationService notificationService) : IToggleLikeSongCapability, ICapability
{
    private readonly SpotifyAudioComponent _spotifyAudioComponent = spotifyAudioComponent;
    private readonly ISpotifyService _spotifyService = spotifyService;
    private readonly INotificationService _notificationService = notificationService;

    public string AudioComponentId => _spotifyAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task ToggleLikeCurrentSong()
    {
        await ToggleLikeCurrentSongCore().WithErrorHandling(_spotifyAudioComponent);
    }

    private async Task ToggleLikeCurrentSongCore()
    {
        await _spotifyService.ToggleLikeCurrentSongAsync();

        //We want to update the last known state of the audio component!
        var latestNowPlaying = await _spotifyService.GetCurrentTrackAsync();
        // When nothing is playing, the track is null and no notification is sent.
        if (latestNowPlaying != null)
        {
            await _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, latestNowPlaying));
        }
    }
}
