namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// The Windows program's utilities resolver (AudioComponentUtilitiesResolver, the Media Browser window): the
/// non-generic utilities of every active IProvideAudioComponentUtilities feature for a component.
/// </summary>
public interface IAudioComponentUtilitiesResolver
{
    IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent);
}
