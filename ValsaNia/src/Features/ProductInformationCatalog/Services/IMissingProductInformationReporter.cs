/*
 * Contract for reporting missing information about a vendor's product, optionally naming which
 * kind.
 */
namespace ValsaNia.Features.ProductInformationCatalog.Services
{
    internal interface IMissingProductInformationReporter
    {
        void ReportMissingProductInformation(string vendor, string product, string? informationType = null);
    }
}
