/*
 * Decides whether this build has expired. A paid license never expires, and a missing expiration
 * date means no expiry. Otherwise the build counts as expired once the current UTC time reaches
 * the expiration date.
 */
using ValsaNia.Features.LicenseManagement;
using ValsaNia.Features.LicenseManagement.Services;
using ILicenseManagementService = ValsaNia.Features.LicenseManagement.Services.ILicenseManagementService;

namespace ValsaNia.Features.ApplicationFeatures.Services;

internal class VersionExpirationChecker : IVersionExpirationChecker
{
	private readonly ILicenseManagementService _licenseManagementService;
	private readonly IVersionExpirationService _versionExpirationService;

	public VersionExpirationChecker(ILicenseManagementService licenseManagementService, IVersionExpirationService versionExpirationService)
	{
		_licenseManagementService = licenseManagementService;
		_versionExpirationService = versionExpirationService;
	}

	public VersionExpirationResult Check()
	{
		var license = _licenseManagementService.GetCurrentLicense();

		// The property pattern is also false when no license is returned, so a null license falls
		// through to the date checks.
		if (license is { LicenseType: LicensesTypes.PaidLicenseType })
		{
			return VersionExpirationResult.NotExpired;
		}

		if (!_versionExpirationService.ExpirationDateUtc.HasValue)
		{
			// expiration date is not specified = app does not expire
			return VersionExpirationResult.NotExpired;
		}

		// The comparison is strict, so at the exact expiration instant the result is already
		// Expired.
		if (_versionExpirationService.ExpirationDateUtc.Value > DateTime.UtcNow)
		{
			// app has not expired yet
			return VersionExpirationResult.NotExpired;
		}

		return VersionExpirationResult.Expired;
	}
}
