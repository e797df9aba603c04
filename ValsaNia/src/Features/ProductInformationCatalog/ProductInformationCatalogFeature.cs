using System.Threading.Tasks;

namespace ValsaNia.Features.ProductInformationCatalog
{
    /// <summary>
    /// Main entry point for the Product Information Catalog feature.
    /// </summary>
    class ProductInformationCatalogFeature : Contracts.Features.IFeature
    {
        public string DisplayName => "Product Information Catalog";

        /// <summary>
        /// Activation and deactivation do nothing; the feature only supplies its display name.
        /// </summary>
        public Task ActivateAsync()
        {
            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            return Task.CompletedTask;
        }
    }
}
