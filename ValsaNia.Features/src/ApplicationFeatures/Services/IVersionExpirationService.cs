/*
 * Models version expiry as a two-state result from a checker and an optional UTC expiration date.
 */
namespace ValsaNia.Features.ApplicationFeatures.Services;
internal enum VersionExpirationResult
{
  NotExpired,
  Expired
}
internal interface IVersionExpirationChecker
{
    VersionExpirationResult Check();
}
internal interface IVersionExpirationService
{
    DateTime? ExpirationDateUtc { get; }
}
