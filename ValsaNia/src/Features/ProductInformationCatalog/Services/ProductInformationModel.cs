using System.Text.Json.Serialization;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

internal class ProductInformationModel
{
    /// <summary>
    /// Every top-level JSON property not bound elsewhere is collected here as a vendor, keyed by
    /// vendor name, then product name.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, Dictionary<string, ProductInformationEntryModel>>? Vendors { get; set; }
}

/// <summary>
/// One catalog entry per product, read from the embedded JSON.
/// </summary>
internal record ProductInformationEntryModel
{
    /// <summary>
    /// Model code used for matching a product.
    /// </summary>
    [JsonPropertyName("modelCode")]
    public string ModelCode { get; set; } = string.Empty;

    /// <summary>
    /// Product category type (e.g., "Speaker", "Amplifier").
    /// </summary>
    [JsonPropertyName("productType")]
    public string? ProductType { get; set; }

    /// <summary>
    /// Audio channel configuration (e.g., "7.2", "9.2", "2.0").
    /// Used to derive the speaker layout when none is given.
    /// </summary>
    [JsonPropertyName("channels")]
    public string? Channels { get; set; }

    /// <summary>
    /// Speaker layout identifier (e.g., "stereo", "stereo-sub").
    /// </summary>
    [JsonPropertyName("speakerLayout")]
    public string? SpeakerLayout { get; set; }

    /// <summary>
    /// Null when the JSON omits it; lookup results turn that into an empty array.
    /// </summary>
    [JsonPropertyName("supportedProviders")]
    public string[]? SupportedProviders { get; set; }

    [JsonPropertyName("manualUrl")]
    public string? ManualUrl { get; set; }

    /// <summary>
    /// Mapped from the JSON name "imageUrl", not "productImageUrl".
    /// </summary>
    [JsonPropertyName("imageUrl")]
    public string? ProductImageUrl { get; set; }

    /// <summary>
    /// Direct link to a quick start guide.
    /// </summary>
    [JsonPropertyName("quickStartUrl")]
    public string? QuickStartUrl { get; set; }

    /// <summary>
    /// Direct link to the product's page on the manufacturer's website.
    /// </summary>
    [JsonPropertyName("productPage")]
    public string? ProductPage { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
