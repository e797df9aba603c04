namespace ValsaNia.Features.LicenseManagement.LicensesTypes
{
    /// <summary>
    /// A paid license type.
    /// </summary>
    internal abstract class PaidLicenseType : LicenseType
    {
    }
}
