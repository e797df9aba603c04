/*
 * Four outcomes of a trial check: valid, not started, expired or tampered.
 */
using System.Security.Cryptography;

namespace ValsaNia.Features.LicenseManagement.Services;

internal enum TrialValidationResult
{
    Valid,
    NotStarted,
    Expired,
    Tampered
}
