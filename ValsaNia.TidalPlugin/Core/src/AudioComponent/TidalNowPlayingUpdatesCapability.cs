/*
 * Forwards track changes from the Tidal desktop application as now-playing notifications and
 * answers direct now-playing queries. Connect subscribes OnCurrentTrackChanged to the service's
 * CurrentTrackChanged event and Disconnect removes it, so notifications flow only between those
 * two calls. Each Connect adds one more subscription, so calls must be paired one to one or the
 * handler runs once per extra subscription.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

internal class TidalNowPlayingUpdatesCapability : INowPlayingUpdatesCapability, ITidalAudioComponentCapability
{
    private readonly TidalAudioComponent _tidalAudioComponent;
    private readonly ITidalDesktopApplicationService _tidalDesktopApplicationService;
    private readonly INotificationService _notificationService;

    public TidalNowPlayingUpdatesCapability(TidalAudioComponent tidalAudioComponent, ITidalDesktopApplicationService tidalDesktopApplicationService, INotificationService notificationService)
    {
        _tidalAudioComponent = tidalAudioComponent;
        _tidalDesktopApplicationService = tidalDesktopApplicationService;
        _notificationService = notificationService;
    }
    
    public string AudioComponentId => _tidalAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// Throws InvalidOperationException when no media session is available. A null result can come
    /// only from the service itself.
    /// </summary>
    public async Task<CurrentTrackInfo?> GetWhatsNowPlaying()
    {
        EnsureTidalSessionAvailable();
        return await _tidalDesktopApplicationService.GetCurrentTrack();
    }

    public void Connect()
    {
        _tidalDesktopApplicationService.CurrentTrackChanged += OnCurrentTrackChanged;
    }

    public void Disconnect()
    {
        _tidalDesktopApplicationService.CurrentTrackChanged -= OnCurrentTrackChanged;
    }

    /// <summary>
    /// Changes reported as null are dropped, so listeners are never told that there is no current
    /// track.
    /// </summary>
    private void OnCurrentTrackChanged(object? sender, CurrentTrackInfo? currentTrackInfo)
    {
        if (currentTrackInfo != null)
        {
            _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, currentTrackInfo));
        }
    }

    private void EnsureTidalSessionAvailable()
    {
        if (!_tidalDesktopApplicationService.IsTidalSessionAvailable)
        {
            throw new InvalidOperationException("Tidal desktop application is not running or no media session is available.");
        }
    }
}
