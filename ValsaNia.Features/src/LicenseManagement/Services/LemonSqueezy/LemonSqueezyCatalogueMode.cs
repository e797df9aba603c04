/*
 * Selects the test or live catalogue for license key operations.
 */
namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
internal enum LemonSqueezyCatalogueMode
{
    Test,
    Live
}
