using System.Globalization;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.LicenseManagement.Services;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Keeps the second record of a trial under one settings key, separate from the secret store, so
/// removing either alone is noticed. Unparsable values read as absent.
/// </summary>
internal sealed class SettingsTrialShadow(IUserSettings settings, string key) : ITrialShadow
{
    public (DateTime? EndUtc, DateTime? LastSeenUtc) Read() => (Parse(settings.GetValue(key, "EndUtc")), Parse(settings.GetValue(key, "LastSeenUtc")));

    public void Write(DateTime endUtc, DateTime lastSeenUtc)
    {
        settings.SetValue(key, "EndUtc", endUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        settings.SetValue(key, "LastSeenUtc", lastSeenUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
    }

    public void Clear() => settings.DeleteKey("", key);

    private static DateTime? Parse(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
}
