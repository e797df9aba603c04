/*
 * Turns a catalog lookup by a component's brand and model into at most one utility, the manual
 * opener. GetUtilitiesFor is an iterator, so the lookup and any report run only when the caller
 * enumerates the result, and again on every enumeration. Missing data is reported only for
 * networked components; other components silently get an empty sequence.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

/// <summary>
/// A service which provides utility functions based on product information from the product information catalog.
/// </summary>
class ProductInformationBasedAudioComponentUtilitiesProvider : IProvideAudioComponentUtilities, IFeature
{
    private readonly IProductInformationCatalog productInformationCatalog;
    private readonly IMissingProductInformationReporter missingProductInformationReporter;

    public ProductInformationBasedAudioComponentUtilitiesProvider(IProductInformationCatalog productInformationCatalog, IMissingProductInformationReporter missingProductInformationReporter)
    {
        this.productInformationCatalog = productInformationCatalog;
        this.missingProductInformationReporter = missingProductInformationReporter;
    }

    public string DisplayName => "Product Information based Audio Component Utilities";

    public Task ActivateAsync()
    {
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent)
    {
        var productInformation = productInformationCatalog.FindProductInformation(audioComponent.Brand, audioComponent.Model);
        // No catalog entry at all: the report passes null as the missing field name and the
        // sequence ends empty.
        if (productInformation == null)
        {
            if(audioComponent is INetworkedAudioComponent)
                missingProductInformationReporter.ReportMissingProductInformation(audioComponent.Brand, audioComponent.Model, null);

            yield break;
        }

        // An entry with a null or empty ManualUrl yields nothing.
        if (!string.IsNullOrEmpty(productInformation.ManualUrl))
        {
            yield return new OpenManualAudioComponentUtility(productInformation.ManualUrl);
        }
        else
        {
            // Here the report names the missing field as "ManualUrl".
            if (audioComponent is INetworkedAudioComponent)
                missingProductInformationReporter.ReportMissingProductInformation(audioComponent.Brand, audioComponent.Model, "ManualUrl");
        }
    }
}
