/*
 * Merges the capabilities that every registered provider reports for one audio component into a
 * single array. The providers are copied into an array once, at construction. Each lookup
 * concatenates their results in provider order without removing duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentCapabilitiesProvider : IAudioComponentCapabilitiesProvider
{
    private readonly IProvideAudioComponentCapabilities[] _capabilityProviders;

    public AudioComponentCapabilitiesProvider(IEnumerable<IProvideAudioComponentCapabilities> capabilityProviders)
    {
        _capabilityProviders = capabilityProviders.ToArray();
    }

    public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
    {
        return _capabilityProviders
            .SelectMany(p => p.GetCapabilitiesFor(audioComponent))
            .ToArray();
    }
}
