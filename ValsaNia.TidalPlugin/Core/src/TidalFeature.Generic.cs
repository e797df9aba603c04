/*
 * Adds image-typed utilities to the Tidal feature, and hands the presentation's utilities to Tidal
 * components only.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Services;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

namespace ValsaNia.TidalPlugin.Features.Tidal;

internal sealed class TidalFeature<TImage>(
    System.IServiceProvider services,
    ITidalPlayerRegistrar registrar,
    ITidalApiService api,
    ITidalPresentation<TImage> presentation,
    IDispatcherService dispatcher) :
    TidalFeature(services, registrar, api, presentation, dispatcher),
    IProvideAudioComponentUtilities<TImage>
    where TImage : class
{
    /// <summary>
    /// Any component that is not a TidalAudioComponent, null included, gets an empty sequence
    /// instead of the presentation's list.
    /// </summary>
    public IEnumerable<IAudioComponentUtility<TImage>> GetUtilitiesFor(IAudioComponent component) =>
        component is TidalAudioComponent ? presentation.GetUtilities() : [];
}
