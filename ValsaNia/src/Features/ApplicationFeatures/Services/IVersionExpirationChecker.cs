namespace ValsaNia.Features.ApplicationFeatures.Services;

internal interface IVersionExpirationChecker
{
    /// <summary>
    /// Returns Expired once the build is past its embedded expiration date.
    /// </summary>
    VersionExpirationResult Check();
}

/// <summary>
/// Result of checking whether the running build is past its embedded expiration date.
/// </summary>
internal enum VersionExpirationResult
{
    /// <summary>The build has not expired, or the build was compiled in release mode without a forced DEBUG expiration date.</summary>
    NotExpired,

    /// <summary>The build has expired and the application will shut down.</summary>
    Expired,
}
