/*
 * Describes a product by brand and model; the optional URLs and speaker layout start null, while
 * SupportedProviders starts as an empty array rather than null.
 */
namespace ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

public class ProductInformation(string brandName, string modelName)
{
    public string BrandName { get; set; } = brandName;
    public string ModelName { get; set; } = modelName;
    public string? ManualUrl { get; set; }
    public string? ProductImageUrl { get; set; }
    public string[] SupportedProviders { get; set; } = [];
    public string? SpeakerLayout { get; set; }
}
