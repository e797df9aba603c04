/*
 * Loads a vendor → product-key → entry table from an embedded JSON resource and answers product
 * lookups. A lookup tries several normalized forms of the product name, and each form matches
 * either a product key or an entry's model code. A matched entry becomes a public
 * ProductInformation, and the speaker layout is derived from the channel count when the entry
 * gives none. A missing resource or null JSON leaves the table empty without error. The internal
 * constructor takes a ready table and skips resource loading.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

internal class ProductInformationCatalog : IProductInformationCatalog
{
    private const string ProductInformationKey = "ValsaNia.Features.ProductInformationCatalog.Resources.product-information.json";
    /// <summary>
    /// Both dictionaries use the default case-sensitive comparer. Vendor names must therefore match
    /// the JSON exactly. Product lookups are uppercased first, so only uppercase product keys or
    /// model codes can match.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ProductInformationEntryModel>> _productInformation = new();

    public ProductInformationCatalog()
    {
        LoadProductInformation(Assembly.GetExecutingAssembly());
    }

    internal ProductInformationCatalog(Dictionary<string, Dictionary<string, ProductInformationEntryModel>> productInformation)
    {
        // Uses the caller's dictionary directly, so later changes the caller makes to it show up
        // in lookups.
        _productInformation = productInformation;
    }

    private void LoadProductInformation(Assembly assembly)
    {
        using var stream = assembly.GetManifestResourceStream(ProductInformationKey);
        if (stream == null)
            return;

        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();

        // These options tolerate comments, trailing commas and any casing of property names in the
        // resource.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // The top level is read as vendor → raw element so the "_metadata" entry can be skipped
        // before each vendor is deserialized into entries. A vendor value that is not an object of
        // entries throws a JsonException below.
        var catalog = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, options);
        if (catalog == null)
            return;

        foreach (var (vendor, manufacturerElement) in catalog)
        {
            if (vendor == "_metadata")
                continue;

            var manufacturerProducts = JsonSerializer.Deserialize<Dictionary<string, ProductInformationEntryModel>>(manufacturerElement, options);
            if (manufacturerProducts != null)
                _productInformation[vendor] = manufacturerProducts;
        }
    }

    public Contracts.Features.ProductInformationCatalog.Services.ProductInformation? FindProductInformation(string vendor, string product)
    {
        // Only the product is normalized, and the vendor is used as given. Example: vendor
        // "Brand", product "Brand AV 10 ". The tries are "BRAND AV 10", then "BRANDAV10", then the
        // vendor prefix is stripped to give "AV 10", then "AV10". The first try that matches wins.
        product = product.ToUpperInvariant().Trim();

        if (InternalFindProductInformation(vendor, product, out var productInformation))
            return productInformation;

        var withoutSpaces = product.Replace(" ", "");
        if (InternalFindProductInformation(vendor, withoutSpaces, out productInformation))
            return productInformation;

        var manufacturerUpper = vendor.ToUpperInvariant().Trim();
        if (product.StartsWith(manufacturerUpper))
        {
            var pureProduct = product[manufacturerUpper.Length..].Trim();

            if (InternalFindProductInformation(vendor, pureProduct, out productInformation))
                return productInformation;

            var noSpaces = pureProduct.Replace(" ", "");
            if (InternalFindProductInformation(vendor, noSpaces, out productInformation))
                return productInformation;
        }

        return null;
    }

    private bool InternalFindProductInformation(string vendor, string product, out Contracts.Features.ProductInformationCatalog.Services.ProductInformation? findProductInformation)
    {
        findProductInformation = null;
        if (_productInformation.TryGetValue(vendor, out var products))
        {
            if (products.TryGetValue(product, out var productInfo))
            {
                findProductInformation = ProductInformationFrom(vendor, productInfo);
                return true;
            }

            // The model-code fallback assumes that at most one entry per vendor has a given code.
            // Two entries with the same matching code make SingleOrDefault throw an
            // InvalidOperationException.
            var byModelCode = products.Values.SingleOrDefault(entry => entry.ModelCode == product);
            if (byModelCode is not null)
            {
                findProductInformation = ProductInformationFrom(vendor, byModelCode);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a new list copied from the keys, so later changes to the table do not affect it.
    /// </summary>
    public IReadOnlyList<string> GetAllBrands() =>
        _productInformation.Keys.ToList();

    public IReadOnlyList<string> GetProductsByBrand(string brand)
    {
        if (_productInformation.TryGetValue(brand, out var products))
            return products.Keys.ToList();

        // An unknown brand yields an empty array, not null.
        return Array.Empty<string>();
    }

    private ProductInformation ProductInformationFrom(string brand, ProductInformationEntryModel entryModel)
    {
        // The entry's model code is passed, not the lookup key that matched. Null supported
        // providers become an empty array. An explicit speaker layout takes precedence over one
        // derived from channels.
        return new ProductInformation(brand, entryModel.ModelCode)
        {
            ManualUrl = entryModel.ManualUrl,
            ProductImageUrl = entryModel.ProductImageUrl,
            SupportedProviders = entryModel.SupportedProviders ?? Array.Empty<string>(),
            SpeakerLayout = entryModel.SpeakerLayout ?? DeriveLayoutFromChannels(entryModel.Channels)
        };
    }

    /// <summary>
    /// The channel string is trimmed before matching. For example, " 7.2 " maps to "7.2" and "11"
    /// maps to "11.2". A null value, "2.1" and any unlisted value all give null.
    /// </summary>
    private static string? DeriveLayoutFromChannels(string? channels) => channels?.Trim() switch
    {
        "2.0" => "stereo",
        "2.1" => null,
        "2.2" => "stereo-sub",
        "5.1" => "5.1",
        "5.2" => "5.2",
        "7.1" => "7.1",
        "7.2" => "7.2",
        "9.2" => "9.2",
        "9.4" => "9.4",
        "11" => "11.2",
        "11.2" => "11.2",
        "11.4" => "11.4",
        "13.2" => "13.2",
        "13.4" => "13.4",
        "15.2" => "15.2",
        "15.4" => "15.4",
        _ => null
    };
}
