/*
 * Settings holding a version string and an optional UTC expiration date for license management.
 */
namespace ValsaNia.Features.LicenseManagement.Services;

internal sealed record LicenseManagementOptions(string Version, DateTime? LegacyFreeExpirationUtc = null);
