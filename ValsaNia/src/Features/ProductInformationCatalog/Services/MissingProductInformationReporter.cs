/*
 * Sends a Sentry message the first time a vendor/product/information-type combination lacks
 * catalog data. Sent combinations are remembered as keys in the "MissingProductInformation"
 * user-settings section, so new reporter instances still skip them. The flow is: reject blank
 * input, build the key, check settings, mark the key, then capture.
 */
using Sentry;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

/// <summary>
/// Reports missing product information (brand/product not found in catalog) to Sentry.
/// Each unique missing brand/product combination is only reported once.
/// </summary>
internal class MissingProductInformationReporter : IMissingProductInformationReporter
{
    private readonly IUserSettings _userSettings;

    public MissingProductInformationReporter(IUserSettings userSettings)
    {
        _userSettings = userSettings;
    }

    public void ReportMissingProductInformation(string vendor, string product, string? informationType = null)
    {
        // A null, empty or whitespace vendor or product is ignored silently, and nothing is stored
        // or sent.
        if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(product))
            return;

        var reportKey = BuildKey(vendor, product, informationType);

        if (WasAlreadyReported(reportKey))
            return;

        MarkAsReported(reportKey);

        // The information type appears in the message and as a tag only when it is non-null.
        SentrySdk.CaptureMessage(
            $"Missing product information: {vendor} / {product}" + (informationType != null ? $" / {informationType}" : string.Empty),
            scope =>
            {
                scope.Level = SentryLevel.Warning;
                scope.SetTag("event_type", "missing_product_information");
                scope.SetTag("vendor", vendor);
                scope.SetTag("product", product);

                if (informationType != null)
                    scope.SetTag("information_type", informationType);
            },
            SentryLevel.Info);
    }

    private static string BuildKey(string vendor, string product, string? informationType)
    {
        // Example: ("Brand A", "Model 1/B", null) gives "Brand-A_Model-1-B_general". Inputs that
        // differ only in spaces or slashes produce the same key.
        string[] parts = [vendor, product, informationType ?? "general"];
        return string.Join("_", parts)
            .Replace(" ", "-")
            .Replace("\\", "-")
            .Replace("/", "-");
    }

    private bool WasAlreadyReported(string key)
    {
        // Any non-null stored value counts as already reported. The stored value itself is not
        // checked.
        return _userSettings.GetValue("MissingProductInformation", key) != null;
    }

    private void MarkAsReported(string key)
    {
        _userSettings.SetValue("MissingProductInformation", key, "1");
    }
}
