/*
 * Supplies a component's capabilities as a nullable array.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features;

public interface IProvideAudioComponentCapabilities
{
    ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent);
}
