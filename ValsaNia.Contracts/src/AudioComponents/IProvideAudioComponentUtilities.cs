/*
 * Feature supplying an audio component's utilities, typed by the image class TImage.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;

namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IProvideAudioComponentUtilities<TImage>: IFeature where TImage : class
{
    IEnumerable<IAudioComponentUtility<TImage>> GetUtilitiesFor(IAudioComponent audioComponent);
}
