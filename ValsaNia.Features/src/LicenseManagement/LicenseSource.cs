/*
 * Where the active license came from, one value per acquisition route.
 */
namespace ValsaNia.Features.LicenseManagement;
internal enum LicenseSource {
  DevelopmentCommandLine,
  BetaEvaluation,
  Free,
  LemonSqueezy,
  Trial
}
