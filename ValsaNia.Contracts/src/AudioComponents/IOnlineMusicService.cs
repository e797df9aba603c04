namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Marks an audio component that is an online music service (the Spotify and Tidal components).
/// </summary>
public interface IOnlineMusicService : IAudioComponent
{
}
