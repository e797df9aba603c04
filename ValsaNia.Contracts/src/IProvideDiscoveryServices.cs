/*
 * Feature exposing all of its audio component discovery services as an array.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features;

public interface IProvideDiscoveryServices: IFeature
{
    IAudioComponentDiscoveryService[] GetAllAudioComponentDiscoveryServices();
}
