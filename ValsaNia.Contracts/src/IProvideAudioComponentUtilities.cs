/*
 * Contract that yields the utilities available for a given audio component.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features;

public interface IProvideAudioComponentUtilities
{
    IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent);
}
