/*
 * Holds one license: its type, its source, a UTC start date, an optional end date and an optional
 * holder name, all set once by the constructor and read-only afterwards.
 */
using ValsaNia.Features.LicenseManagement.LicensesTypes;

namespace ValsaNia.Features.LicenseManagement;

internal class License
{
    public License(
        LicenseType licenseType,
        LicenseSource source,
        DateTime startDateUtc,
        DateTime? endDateUtc,
        string? licensedTo)
    {
        LicenseType = licenseType;
        StartDateUtc = startDateUtc;
        EndDateUtc = endDateUtc;
        LicensedTo = licensedTo;
        Source = source;
    }

    public LicenseType LicenseType { get; }
    public LicenseSource Source { get; }
    public DateTime StartDateUtc { get; }
    public DateTime? EndDateUtc { get; }
    public string? LicensedTo { get; }

}
