/*
 * Reads playback state and position from the Tidal desktop application and seeks within the
 * current track. Queries pass straight through to the service with nullable results. SeekTo first
 * requires a media session and, since it is not async, throws InvalidOperationException from the
 * call itself when there is none.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
internal class TidalPlaybackPositionControlCapability : IPlaybackPositionControlCapability
{
    private readonly TidalAudioComponent _tidalAudioComponent;
    private readonly ITidalDesktopApplicationService _tidalDesktopApplicationService;

    public TidalPlaybackPositionControlCapability(TidalAudioComponent tidalAudioComponent, ITidalDesktopApplicationService tidalDesktopApplicationService)
    {
        _tidalAudioComponent = tidalAudioComponent;
        _tidalDesktopApplicationService = tidalDesktopApplicationService;
    }

    public string AudioComponentId => _tidalAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;
    
    /// <summary>
    /// Neither this query nor GetPosition checks for a session, so their result without a session
    /// depends on the service alone.
    /// </summary>
    public Task<bool?> IsPlaying()
    {
        return _tidalDesktopApplicationService.IsPlaying();
    }
    
    public Task<int?> GetPosition()
    {
        return _tidalDesktopApplicationService.GetPositionInSeconds();
    }

    /// <summary>
    /// The position is in whole seconds and is passed on unchanged, with no range check against the
    /// track length here.
    /// </summary>
    public Task SeekTo(int positionInSeconds)
    {
        EnsureTidalSessionAvailable();
        return _tidalDesktopApplicationService.SeekTo(positionInSeconds);
    }

    private void EnsureTidalSessionAvailable()
    {
        if (!_tidalDesktopApplicationService.IsTidalSessionAvailable)
        {
            throw new InvalidOperationException("Tidal desktop application is not running or no media session is available.");
        }
    }
}
