/*
 * Keeps a boolean secret marking that a paid license was activated; the check also accepts an
 * older stored license key or settings whose source is LemonSqueezy.
 */
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

namespace ValsaNia.Features.LicenseManagement.Services;

internal static class LicenseActivationHistory
{
    private const string SecretName = "paid-license-activated";

    public static void Record(ISecretService secrets) => secrets.Set(SecretName, true);

    public static bool HasActivatedLicense(ISecretService secrets)
    {
        if (secrets.Get<bool>(SecretName))
            return true;

        // Current key + typed settings written before this flag existed.
        var persistedKey = secrets.Get<LemonSqueezyLicenseRecord>("lslr");
        var settings = secrets.Get<LicenseSettingsDto>("l");
        var hasKey =
            !string.IsNullOrWhiteSpace(persistedKey?.LicenseKey) ||
            settings?.Source is LicenseSource.LemonSqueezy;
        if (!hasKey)
            return false;

        // Writes the flag so that later calls return at the first check without reading the older
        // records.
        Record(secrets);
        return true;
    }
}
