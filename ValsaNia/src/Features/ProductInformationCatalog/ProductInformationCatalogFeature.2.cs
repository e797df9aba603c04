/*
 * Registers a feature named Product Information Catalog whose activation and deactivation finish
 * at once without doing any work.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.ProductInformationCatalog;

class ProductInformationCatalogFeature : IFeature
{
    public string DisplayName => "Product Information Catalog";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;
}
