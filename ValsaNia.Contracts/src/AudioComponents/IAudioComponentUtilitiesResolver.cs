/*
 * Resolves the utilities available for an audio component, generic over the image type they use.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;

namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IAudioComponentUtilitiesResolver<TImage> where TImage : class
{
    IEnumerable<IAudioComponentUtility<TImage>> GetUtilitiesFor(IAudioComponent audioComponent);
}
