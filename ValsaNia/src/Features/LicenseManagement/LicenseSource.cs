/*
 * Lists the sources a current license can come from.
 */
namespace ValsaNia.Features.LicenseManagement;

internal enum LicenseSource
{
    DevelopmentCommandLine,
    BetaEvaluation,
    Free,
    LemonSqueezy,
    Trial
}
