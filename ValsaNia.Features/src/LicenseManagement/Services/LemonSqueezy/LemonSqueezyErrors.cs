namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy
{
    /// <summary>
    /// Represents Lemon Squeezy API error.
    /// </summary>
    /// <param name="message"> Error message.</param>
    internal class LemonSqueezyError(string message) : Exception(message ?? "unknown error")
    {
    }

    /// <summary>
    /// Represents Lemon Squeezy check license key error.
    /// </summary>
    /// <param name="message"> Error message.</param>
    internal class InvalidLicenseKeyError(string message) : LemonSqueezyError(message)
    {
    }
}
