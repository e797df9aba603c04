/*
 * Transport controls for a component: play, pause, stop, next and previous track, each
 * asynchronous.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;

public interface IPlaybackControlCapability : ICapability
{
    Task Play();
    Task Pause();
    Task Stop();
    Task NextTrack();
    Task PreviousTrack();
}
