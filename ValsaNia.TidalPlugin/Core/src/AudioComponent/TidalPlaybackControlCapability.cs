/*
 * Sends play, pause, stop, next and previous commands to the Tidal desktop application. Each
 * command first checks that the application is running. Because these methods are not async, the
 * InvalidOperationException is thrown directly from the call rather than stored in the returned
 * Task, so callers must catch it around the call itself.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

internal class TidalPlaybackControlCapability : IPlaybackControlCapability
{
    private readonly TidalAudioComponent _tidalAudioComponent;
    private readonly ITidalDesktopApplicationService _tidalDesktopApplicationService;

    public TidalPlaybackControlCapability(TidalAudioComponent tidalAudioComponent, ITidalDesktopApplicationService applicationService)
    {
        _tidalAudioComponent = tidalAudioComponent;
        _tidalDesktopApplicationService = applicationService;
    }

    public string AudioComponentId => _tidalAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// Returns the service's task unchanged, so success or failure of the command itself shows up
    /// only through that task.
    /// </summary>
    public Task Play()
    {
        EnsureTidalIsRunning();
        return _tidalDesktopApplicationService.SendPlayCommand();
    }

    public Task Pause()
    {
        EnsureTidalIsRunning();
        return _tidalDesktopApplicationService.SendPauseCommand();
    }

    public Task Stop()
    {
        EnsureTidalIsRunning();
        return _tidalDesktopApplicationService.SendStopCommand();
    }

    public Task NextTrack()
    {
        EnsureTidalIsRunning();
        return _tidalDesktopApplicationService.SendNextTrackCommand();
    }

    public Task PreviousTrack()
    {
        EnsureTidalIsRunning();
        return _tidalDesktopApplicationService.SendPreviousTrackCommand();
    }

    /// <summary>
    /// Checks only that the desktop application is running, not that a media session exists, unlike
    /// the position and now-playing capabilities.
    /// </summary>
    private void EnsureTidalIsRunning()
    {
        if (!_tidalDesktopApplicationService.IsTidalDesktopRunning)
        {
            throw new InvalidOperationException("Tidal is not running.");
        }
    }
}
