/*
 * Turns catalog product information into per-component utilities. The component's brand and model
 * select an entry, and a non-empty manual address yields one Open Manual utility. Missing
 * information is reported only for networked components, and other components simply get no
 * utilities. The class also registers as a feature whose activation and deactivation do nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

class ProductInformationBasedAudioComponentUtilitiesProvider : IProvideAudioComponentUtilities, IFeature
{
    readonly IProductInformationCatalog productInformationCatalog;
    readonly IMissingProductInformationReporter missingProductInformationReporter;

    public ProductInformationBasedAudioComponentUtilitiesProvider(IProductInformationCatalog productInformationCatalog, IMissingProductInformationReporter missingProductInformationReporter)
    {
        this.productInformationCatalog = productInformationCatalog;
        this.missingProductInformationReporter = missingProductInformationReporter;
    }

    public string DisplayName => "Product Information based Audio Component Utilities";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;

    public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent)
    {
        var productInformation = productInformationCatalog.FindProductInformation(audioComponent.Brand, audioComponent.Model);

        if (productInformation == null)
        {
            // For a networked component with no catalog entry, the report passes null where the
            // ManualUrl report below passes a field name.
            if (audioComponent is INetworkedAudioComponent)
            {
                missingProductInformationReporter.ReportMissingProductInformation(audioComponent.Brand, audioComponent.Model, null);
            }
            // Because this method is an iterator, the lookup and any report run only when the
            // caller enumerates the result, and they run again on each enumeration.
            yield break;
        }

        if (!string.IsNullOrEmpty(productInformation.ManualUrl))
        {
            yield return new OpenManualAudioComponentUtility(productInformation.ManualUrl);
        }
        else if (audioComponent is INetworkedAudioComponent)
        {
            missingProductInformationReporter.ReportMissingProductInformation(audioComponent.Brand, audioComponent.Model, "ManualUrl");
        }
    }
}
