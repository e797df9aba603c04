using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

public interface IProductInformationCatalog
{
    ProductInformation FindProductInformation(string vendor, string product);

    /// <summary>Brand names across all entries (may repeat — callers should dedupe).</summary>
    IReadOnlyList<string> GetAllBrands();

    /// <summary>
    /// The brand should be one of the values returned by GetAllBrands.
    /// </summary>
    IReadOnlyList<string> GetProductsByBrand(string brand);
}
