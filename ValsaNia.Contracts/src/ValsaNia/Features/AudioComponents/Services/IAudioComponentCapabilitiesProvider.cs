/*
 * Contract that returns the capabilities of an audio component as an array.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

public interface IAudioComponentCapabilitiesProvider
{
   ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent);
}
