/*
 * Reads, writes and clears a stored trial end and last-seen UTC pair.
 */
namespace ValsaNia.Features.LicenseManagement.Services;

internal interface ITrialShadow
{
    (DateTime? EndUtc, DateTime? LastSeenUtc) Read();
    void Write(DateTime endUtc, DateTime lastSeenUtc);
    void Clear();
}
