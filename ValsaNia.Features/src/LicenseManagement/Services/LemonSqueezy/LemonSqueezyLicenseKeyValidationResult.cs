namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy
{
    /// <summary>
    /// Represents the result of license key validation.
    /// </summary>
    internal class LemonSqueezyLicenseKeyValidationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the license is valid.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the error message.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the the license record for the checked license key.
        /// </summary>
        public LemonSqueezyLicenseRecord? LicenseRecord { get; set; }

        /// <summary>
        /// Gets or sets a display name for the license.
        /// </summary>
        public string? LicenseDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the customer name (LicensedTo).
        /// </summary>
        public string? LicensedTo { get; set; }

        /// <summary>
        /// Gets or sets the number (the limit) of activations that the license allows
        /// (or null if no information on activation exists).
        /// </summary>
        public int? ActivationLimit { get; set; }

        /// <summary>
        /// Gets or sets the number of activations (the usage).
        /// </summary>
        public int? ActivationUsage { get; set; }

        /// <summary>
        /// Gets the number of remaining activations or null if information is not available.
        /// </summary>
        public int? ActivationsRemaining => ActivationLimit is not null && ActivationUsage is not null
            ? ActivationLimit - ActivationUsage
            : null;
    }
}
