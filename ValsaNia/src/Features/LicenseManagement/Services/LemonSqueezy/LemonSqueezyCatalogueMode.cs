/*
 * Selects whether the store catalogue runs in test or live mode.
 */
namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy
{
    internal enum LemonSqueezyCatalogueMode
    {
        Test,

        Live,
    }
}
