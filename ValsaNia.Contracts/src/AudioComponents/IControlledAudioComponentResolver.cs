namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Resolves the active component currently controlling a given component group.
/// </summary>
public interface IControlledAudioComponentResolver
{
    /// <summary>
    /// Picks the component currently in control for the given type, amplifier or music player.
    /// </summary>
    IAudioComponent FindControlledAudioComponent(AudioComponentType componentType);
}
