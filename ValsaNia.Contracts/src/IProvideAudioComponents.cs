/*
 * Feature that, under ProviderId, turns a FavoriteDevice into a registration and that registration
 * into a component; both results may be null.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;

namespace ValsaNia.Contracts.Features;


public interface IProvideAudioComponents: IFeature
{
    string ProviderId { get; }
    AudioComponentRegistration? CreateDeviceRegistration(FavoriteDevice favorite);
    IAudioComponent? CreateFrom(AudioComponentRegistration registration);
}
