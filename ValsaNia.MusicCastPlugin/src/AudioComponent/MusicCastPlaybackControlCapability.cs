/*
 * Sends transport commands to the device: each of the five methods passes one fixed lowercase
 * command string to SetPlaybackAsync. Every method returns quietly when no client exists and
 * swallows any failure, so a caller cannot tell whether a command took effect. Connect and
 * Disconnect do nothing because this class holds no subscriptions or cached state.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

public class MusicCastPlaybackControlCapability(
    MusicCastAudioComponent musicCastAudioComponent
)
    : IPlaybackControlCapability, IMusicCastAudioComponentCapability
{
    private MusicCastAudioComponent _musicCastAudioComponent = musicCastAudioComponent;

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task Play()
    {
        // With no client, the call completes without contacting the device. The other four
        // commands use the same guard and the same silent catch.
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        try
        {
            // Any value the call produces is discarded; only completion is awaited.
            await _musicCastAudioComponent.MusicCastClient.SetPlaybackAsync("play").WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors from playback control
        }
    }

    public async Task Pause()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        try
        {
            await _musicCastAudioComponent.MusicCastClient.SetPlaybackAsync("pause").WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors from playback control
        }
    }

    public async Task Stop()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        try
        {
            await _musicCastAudioComponent.MusicCastClient.SetPlaybackAsync("stop").WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors from playback control
        }
    }

    public async Task NextTrack()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        try
        {
            await _musicCastAudioComponent.MusicCastClient.SetPlaybackAsync("next").WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors from playback control
        }
    }

    public async Task PreviousTrack()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        try
        {
            await _musicCastAudioComponent.MusicCastClient.SetPlaybackAsync("previous").WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors from playback control
        }
    }

    /// <summary>
    /// Nothing to start or stop here, since the class keeps no subscriptions or state.
    /// </summary>
    public void Connect()
    {
        // No setup needed for control-only capability
    }

    public void Disconnect()
    {
        // No cleanup needed for control-only capability
    }
}
