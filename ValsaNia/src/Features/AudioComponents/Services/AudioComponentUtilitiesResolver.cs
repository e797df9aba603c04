/*
 * For one audio component, asks every active feature implementing IProvideAudioComponentUtilities
 * for its utilities and concatenates them into a single array. The active feature list is read
 * again on each call, and ToArray fixes the result at that moment.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentUtilitiesResolver : IAudioComponentUtilitiesResolver
{
    private IFeatureManager _featureManager;

    public AudioComponentUtilitiesResolver(IFeatureManager featureManager)
    {
        _featureManager = featureManager;
    }

    public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent)
    {
        return _featureManager.GetAllActiveFeatures()
            .OfType<IProvideAudioComponentUtilities>()
            .SelectMany(provider => provider.GetUtilitiesFor(audioComponent))
            .ToArray();
    }
}
