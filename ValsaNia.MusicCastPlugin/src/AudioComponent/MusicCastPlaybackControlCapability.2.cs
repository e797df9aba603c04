using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// Each command returns without effect when no client is attached, and swallows device errors, so
/// callers get no signal that a command failed.
/// </summary>
public class MusicCastPlaybackControlCapability: IPlaybackControlCapability, IMusicCastAudioComponentCapability
{
    private readonly MusicCastAudioComponent _musicCastAudioComponent;

    public MusicCastPlaybackControlCapability(MusicCastAudioComponent musicCastAudioComponent) {
        _musicCastAudioComponent = musicCastAudioComponent;
    }

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => 
        AudioComponentType.MusicCast;
    
    public async Task Play()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return;
        
        try
        {
            // The same guard, error-handling wrapper and swallow pattern repeat for every command;
            // only the playback keyword differs.
            await _musicCastAudioComponent.MusicCastClient
                .SetPlaybackAsync("play")
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors - command may not be supported or device may be off
        }
    }

    public async Task Pause()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return;
        
        try
        {
            await _musicCastAudioComponent.MusicCastClient
                .SetPlaybackAsync("pause")
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors - command may not be supported or device may be off
        }
    }

    public async Task Stop()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return;
        
        try
        {
            await _musicCastAudioComponent.MusicCastClient
                .SetPlaybackAsync("stop")
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors - command may not be supported or device may be off
        }
    }

    public async Task NextTrack()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return;
        
        try
        {
            await _musicCastAudioComponent.MusicCastClient
                .SetPlaybackAsync("next")
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors - command may not be supported or device may be off
        }
    }

    public async Task PreviousTrack()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return;
        
        try
        {
            await _musicCastAudioComponent.MusicCastClient
                .SetPlaybackAsync("previous")
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ignore errors - command may not be supported or device may be off
        }
    }
    
    /// <summary>
    /// Connect to the amplifier - no-op for MusicCast (connection managed by plugin)
    /// </summary>
    public void Connect()
    {
        // MusicCast connections are managed at the plugin level
    }
  
    /// <summary>
    /// Disconnect from the amplifier - no-op for MusicCast
    /// </summary>
    public void Disconnect()
    {
        // MusicCast connections are managed at the plugin level
    }
}
