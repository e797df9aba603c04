using System.Text.Json.Serialization;

namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

/// <summary>
/// The body the licence API answers to validate, activate and deactivate. Each operation sets its
/// own flag (valid, activated or deactivated); a body without it carries only a message.
/// </summary>
internal sealed class LemonSqueezyApiResponse
{
    [JsonPropertyName("valid")] public bool? Valid { get; init; }
    [JsonPropertyName("activated")] public bool? Activated { get; init; }
    [JsonPropertyName("deactivated")] public bool? Deactivated { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("license_key")] public LemonSqueezyLicenseKey? LicenseKey { get; init; }
    [JsonPropertyName("instance")] public LemonSqueezyInstance? Instance { get; init; }
    [JsonPropertyName("meta")] public LemonSqueezyMeta? Meta { get; init; }
}

internal sealed class LemonSqueezyLicenseKey
{
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("activation_limit")] public int? ActivationLimit { get; init; }
    [JsonPropertyName("activation_usage")] public int? ActivationUsage { get; init; }
    [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; init; }
}

internal sealed class LemonSqueezyInstance
{
    [JsonPropertyName("id")] public string? Id { get; init; }
}

/// <summary>The store, product and variant the key was sold under, and the buyer's name.</summary>
internal sealed class LemonSqueezyMeta
{
    [JsonPropertyName("store_id")] public int StoreId { get; init; }
    [JsonPropertyName("product_id")] public int ProductId { get; init; }
    [JsonPropertyName("variant_id")] public int VariantId { get; init; }
    [JsonPropertyName("customer_name")] public string? CustomerName { get; init; }
}
