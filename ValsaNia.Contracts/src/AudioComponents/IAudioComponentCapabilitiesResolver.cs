/*
 * Resolves a component's capabilities, either one typed capability or the whole array, both
 * nullable; Register accepts capability providers.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IAudioComponentCapabilitiesResolver
{
    TCapability? GetCapability<TCapability>(IAudioComponent component) where TCapability : class, ICapability;
    ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent);
    void Register(IProvideAudioComponentCapabilities capabilitiesProvider);
}
