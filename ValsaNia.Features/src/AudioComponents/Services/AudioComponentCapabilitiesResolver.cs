using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Collects the capability providers that features and plugins register and asks each of them for
/// a component's capabilities.
/// </summary>
internal sealed class AudioComponentCapabilitiesResolver : IAudioComponentCapabilitiesResolver
{
    private readonly List<IProvideAudioComponentCapabilities> _providers = [];

    public void Register(IProvideAudioComponentCapabilities capabilitiesProvider)
    {
        lock (_providers)
        {
            // A provider registered twice would report every capability twice.
            if (!_providers.Contains(capabilitiesProvider))
                _providers.Add(capabilitiesProvider);
        }
    }

    /// <summary>
    /// Concatenates every provider's capabilities in registration order; a component no provider
    /// knows gets an empty array.
    /// </summary>
    public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
    {
        IProvideAudioComponentCapabilities[] providers;
        lock (_providers)
            providers = [.. _providers];
        return [.. providers.SelectMany(provider => provider.GetCapabilitiesFor(audioComponent) ?? [])];
    }

    public TCapability? GetCapability<TCapability>(IAudioComponent component) where TCapability : class, ICapability =>
        GetCapabilitiesFor(component).FindCapability<TCapability>();
}
