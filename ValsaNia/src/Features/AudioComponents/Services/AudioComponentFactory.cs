/*
 * Builds an audio component by passing the registration to the provider stored on that same
 * registration.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentFactory : IAudioComponentFactory
{
    public IAudioComponent CreateFrom(AudioComponentRegistration deviceRegistration)
    {
        return deviceRegistration.Provider.CreateFrom(deviceRegistration);
    }
}
