using System.Reflection;
using System.Text.Json;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

/// <summary>
/// Provides information about supported hardware products.
/// </summary>
class ProductInformationCatalog : IProductInformationCatalog
{
    private readonly Dictionary<string, Dictionary<string, ProductInformationEntryModel>> _productInformation = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ProductInformationCatalog"/>
    /// class.
    /// </summary>
    public ProductInformationCatalog()
    {
        // A missing resource leaves the catalog empty rather than throwing.
        LoadProductInformation(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProductInformationCatalog"/>
    /// class with a custom product information database.
    /// </summary>
    internal ProductInformationCatalog(Dictionary<string, Dictionary<string, ProductInformationEntryModel>> productInformation)
    {
        // This overload uses the supplied dictionary as the catalog and loads no embedded
        // resource.
        _productInformation = productInformation;
    }

    private void LoadProductInformation(Assembly assembly)
    {
        string resourceName = "ValsaNia.Features.ProductInformationCatalog.Resources.product-information.json";

        using Stream? stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return;

        using StreamReader reader = new StreamReader(stream);
        string jsonContent = reader.ReadToEnd();

        // The options tolerate comments and trailing commas, and match property names without
        // regard to case.
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // The root is read as raw elements first so each vendor's value can be parsed separately
        // and the metadata entry skipped.
        var vendors = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonContent, options);
        if (vendors == null) return;

        // Each key is a vendor name (e.g. "Arcam", "KEF"). The entry at key
        // "_metadata" is skipped; any other key is a vendor name whose value
        // is an object mapping product codes to product metadata.
        foreach (var (vendorName, vendorElement) in vendors)
        {
            if (vendorName == "_metadata") continue;

            var vendorProducts = JsonSerializer.Deserialize<Dictionary<string, ProductInformationEntryModel>>(
                vendorElement, options);

            if (vendorProducts != null)
            {
                // A later duplicate vendor key overwrites an earlier one.
                _productInformation[vendorName] = vendorProducts;
            }
        }
    }

    /// <summary>
    /// Looks up product information for a known device.
    /// </summary>
    /// <param name="vendor">Manufacturer name, such as Arcam or KEF.</param>
    /// <param name="product">Model code, model name, or product text.</param>
    /// <returns>Product information; <c>null</c> when unknown.</returns>
    public ProductInformation? FindProductInformation(string vendor, string product)
    {
        // Blank vendor or product text cannot match anything, so return null early.
        if (string.IsNullOrWhiteSpace(vendor) ||
            string.IsNullOrWhiteSpace(product))
        {
            return null;
        }

        // Later lookups use this uppercased, trimmed text, so catalog keys and model codes must be
        // stored in upper case to match.
        product = product.ToUpperInvariant().Trim();

        if (InternalFindProductInformation(vendor, product, out var foundProduct))
        {
            return foundProduct;
        }

        // Second attempt: "PA 160" becomes "PA160".
        string productWithoutSpaces = product.Replace(" ", "");

        if (InternalFindProductInformation(vendor, productWithoutSpaces, out foundProduct))
        {
            return foundProduct;
        }

        // Strip a redundant leading manufacturer name from the product string.
        string upperBrand = vendor.ToUpperInvariant().Trim();
        // Vendor lookup itself stays case-sensitive; only this prefix test uses uppercase, e.g.
        // "ARCAM PA160" with vendor "Arcam" leaves "PA160".
        if (product.StartsWith(upperBrand))
        {
            string productWithoutBrand = product[upperBrand.Length..].Trim();

            if (InternalFindProductInformation(vendor, productWithoutBrand, out foundProduct))
            {
                return foundProduct;
            }

            // Last attempt removes spaces after the brand, e.g. "KEF LS 50" becomes "LS50".
            string productWithoutBrandSpaces = productWithoutBrand.Replace(" ", "");

            if (InternalFindProductInformation(vendor, productWithoutBrandSpaces, out foundProduct))
            {
                return foundProduct;
            }
        }

        return null;
    }

    private bool InternalFindProductInformation(string vendor, string product, out ProductInformation? findProductInformation)
    {
        findProductInformation = null;

        // The vendor key must match exactly, including case.
        if (_productInformation.TryGetValue(vendor, out var vendorProducts))
        {
            // First, try direct key lookup (for model codes like "PA160")
            if (vendorProducts.TryGetValue(product, out var foundEntry))
            {
                findProductInformation = ProductInformationFrom(vendor, foundEntry);
                return true;
            }

            // Fallback: search by modelCode field
            var foundByModelCode = vendorProducts.Values.SingleOrDefault(p => p.ModelCode == product);
            if (foundByModelCode != null)
            {
                findProductInformation = ProductInformationFrom(vendor, foundByModelCode);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gets all available brand vendor names.
    /// </summary>
    /// <returns>The list of supported vendors.</returns>
    public IReadOnlyList<string> GetAllBrands()
    {
        // Order follows the dictionary's key enumeration.
        return [.. _productInformation.Keys];
    }

    /// <summary>
    /// Gets all available product model codes for a specific vendor.
    /// </summary>
    /// <param name="brand">Vendor name.</param>
    /// <returns>Known model codes, or an empty list for an unknown vendor.</returns>
    public IReadOnlyList<string> GetProductsByBrand(string brand)
    {
        if (_productInformation.TryGetValue(brand, out var products))
        {
            // These are dictionary keys, which need not equal each entry's modelCode field.
            return [.. products.Keys];
        }
        return [];
    }

    private ProductInformation ProductInformationFrom(string brand, ProductInformationEntryModel entryModel)
    {
        // An explicit speakerLayout wins; otherwise one is derived from the channel count, and
        // null providers become an empty array.
        return new ProductInformation(brand, entryModel.ModelCode)
        {
            ManualUrl = entryModel.ManualUrl,
            ProductImageUrl = entryModel.ProductImageUrl,
            SupportedProviders = entryModel.SupportedProviders ?? [],
            SpeakerLayout = entryModel.SpeakerLayout ?? DeriveLayoutFromChannels(entryModel.Channels),
        };
    }

    /// <summary>
    /// Derives a Builtin speaker layout identifier from a channel count,
    /// or returns <c>null</c> when the channel count is unknown or ambiguous.
    /// </summary>
    /// <param name="channels">Channel count string such as "5.1".</param>
    /// <returns>A layout identifier, or <c>null</c>.</returns>
    private static string? DeriveLayoutFromChannels(string? channels)
    {
        if (channels == null) return null;

        // Only the exact strings listed map to a layout; any other value, such as "3.1", yields
        // null.
        return channels.Trim() switch
        {
            "2.0" => "stereo",
            "2.1" => null, // ambiguous: could be stereo with mono sub
            "2.2" => "stereo-sub",
            "5.1" => "5.1",
            "5.2" => "5.2",
            "7.1" => "7.1",
            "7.2" => "7.2",
            "9.2" => "9.2",
            "9.4" => "9.4",
            "11" => "11.2",  // assume 11.0 maps to 11.2
            "11.2" => "11.2",
            "11.4" => "11.4",
            "13.2" => "13.2",
            "13.4" => "13.4",
            "15.2" => "15.2",
            "15.4" => "15.4",
            _ => null
        };
    }
}

/// <summary>
/// Top-level wrapper for the product-information.json root.
/// </summary>
internal class ProductInformationModel
{
    /// <summary>
    /// Extension data collects every root property as a vendor entry.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, Dictionary<string, ProductInformationEntryModel>>? Vendors { get; set; }
}

/// <summary>
/// Represents a single product entry from product-information.json.
/// </summary>
/// <param name="ModelCode">
/// Short code shown on the device, such as PA160.
/// </param>
/// <param name="ProductType">Product class, such as "Power Amplifier".</param>
/// <param name="Channels">Channel or speaker count written as a string.</param>
/// <param name="SpeakerLayout">
/// Explicit speaker layout identifier for Builtin arrangements.
/// </param>
/// <param name="SupportedProviders">Controller IDs that can manage the product.</param>
/// <param name="ManualUrl">Primary owner-manual URL.</param>
/// <param name="ProductImageUrl">Directly embeddable product photo URL.</param>
/// <param name="QuickStartUrl">Quick-start guide URL.</param>
/// <param name="ProductPage">Vendor product-page URL.</param>
/// <param name="Notes">Optional device-specific guidance.</param>
internal record ProductInformationEntryModel
{
    [System.Text.Json.Serialization.JsonPropertyName("modelCode")]
    public string ModelCode { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("productType")]
    public string? ProductType { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("channels")]
    public string? Channels { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("speakerLayout")]
    public string? SpeakerLayout { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("supportedProviders")]
    public string[]? SupportedProviders { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("manualUrl")]
    public string? ManualUrl { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("imageUrl")]
    public string? ProductImageUrl { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("quickStartUrl")]
    public string? QuickStartUrl { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("productPage")]
    public string? ProductPage { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
