/*
 * Flips the liked flag on the track that the Tidal desktop application service reports as playing.
 * It then publishes that changed track in a NowPlayingChangedNotification tagged with this
 * component's Id. The toggle acts on the track object returned by GetCurrentTrack, and listeners
 * learn of it through the notification.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

class TidalToggleLikeSongCapability : IToggleLikeSongCapability
{
    private TidalAudioComponent tidalAudioComponent;
    private ITidalDesktopApplicationService tidalDesktopApplicationService;
    private INotificationService notificationService;
    public TidalToggleLikeSongCapability(TidalAudioComponent tidalAudioComponent, ITidalDesktopApplicationService tidalDesktopApplicationService, INotificationService notificationService)
    {
        this.tidalAudioComponent = tidalAudioComponent;
        this.tidalDesktopApplicationService = tidalDesktopApplicationService;
        this.notificationService = notificationService;
    }

    public string AudioComponentId => tidalAudioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task ToggleLikeCurrentSong()
    {
        // When no track is available (null), nothing is toggled and no notification is sent.
        var nowPlayingTrack = await tidalDesktopApplicationService.GetCurrentTrack();

        if (nowPlayingTrack != null)
        {
            // E.g. a track reported with IsLiked false is announced with IsLiked true.
            nowPlayingTrack.IsLiked = !nowPlayingTrack.IsLiked;
            await notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, nowPlayingTrack));
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the desktop service reports no Tidal session.
    /// </summary>
    private void EnsureTidalSessionAvailable()
    {
        if (!tidalDesktopApplicationService.IsTidalSessionAvailable)
        {
            throw new InvalidOperationException("Tidal desktop application is not running or no media session is available.");
        }
    }
}
