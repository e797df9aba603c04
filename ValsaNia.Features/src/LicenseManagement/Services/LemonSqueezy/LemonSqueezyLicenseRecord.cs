namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

/// <summary>
/// Class containing internal information about license.
/// </summary>
internal class LemonSqueezyLicenseRecord
{
    /// <summary>
    /// Gets or initializes license key.
    /// </summary>
    public string? LicenseKey { get; init; }

    /// <summary>
    /// Gets or initializes license expiration date.
    /// </summary>
    public DateTime ExpirationDateUtc { get; init; } // UTC date import!

    /// <summary>
    /// Gets or initializes license type.
    /// </summary>
    public string? LicenseType { get; init; }

    /// <summary>
    /// Gets or initializes the name of the customer to which the license was issued.
    /// </summary>
    public string? LicensedTo { get; init; }

    /// <summary>
    /// Gets or initializes the date for the last validation of the license key.
    /// </summary>
    public DateTime LastValidatedAtUtc { get; init; }

    /// <summary>
    /// Gets or initializes the license activation instance ID.
    /// </summary>
    public string? InstanceId { get; init; }

    /// <summary>
    /// Store, product and variant IDs are nullable because a record may carry no product
    /// information; the catalogue rejects missing or non-positive IDs.
    /// </summary>
    public int? StoreId { get; init; }
    public int? ProductId { get; init; }
    public int? VariantId { get; init; }
}
