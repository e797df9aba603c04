namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Creates a component implementation from a registration. Supplied by the
/// component's feature, which resolves its own dependencies.
/// </summary>
public interface IAudioComponentFactory
{
    /// <summary>
    /// Creates the component for <paramref name="deviceRegistration"/>, or returns null if
    /// this factory does not support the registration's transport/protocol.
    /// </summary>
    IAudioComponent? CreateFrom(AudioComponentRegistration deviceRegistration);
}
