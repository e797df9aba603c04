/*
 * Single-method source of the current License for code needing nothing else.
 */
namespace ValsaNia.Features.LicenseManagement.Services;
internal interface ICurrentLicenseProvider
{
  License GetCurrentLicense();
}
