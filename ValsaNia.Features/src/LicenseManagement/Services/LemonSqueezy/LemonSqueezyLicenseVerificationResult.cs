namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

/// <summary>
/// Result information gathered during license verification.
/// </summary>
internal class LemonSqueezyLicenseVerificationResult
{
    /// <summary>
    /// Gets or initializes whether the license key is valid.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Gets or initializes the license.
    /// </summary>
    public License? License { get; init; }

    /// <summary>
    /// Gets or initializes the error message (if the license key is invalid).
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets or initializes a value indicating where verification was performed
    /// in offline mode (without a connection to LS).
    /// </summary>
    public bool OfflineMode { get; init; }
}
