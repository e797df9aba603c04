/*
 * Result saying whether a beta evaluation can start, why not, and any active license.
 */
namespace ValsaNia.Features.LicenseManagement.Services;

internal sealed record BetaEvaluationAvailability(bool CanStart, string? DisabledReason, License? ActiveLicense = null);
