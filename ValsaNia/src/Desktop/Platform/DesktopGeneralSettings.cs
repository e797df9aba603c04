/*
 * Maps the general user settings onto string entries in the user settings store.
 */
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Theming;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopGeneralSettings(IUserSettings settings) : IGeneralUserSettings
{
    /// <summary>
    /// Only the text "True", in any casing, turns extended logging on. A missing or different value
    /// means off.
    /// </summary>
    public bool ExtendedLoggingEnabled => string.Equals(settings.GetValue("ExtendedLogging"), "True", StringComparison.OrdinalIgnoreCase);

    public ThemeMode Theme
    {
        // A value that is missing, cannot be parsed or is a number with no matching member (such
        // as "42") falls back to ThemeMode.System.
        get => Enum.TryParse(settings.GetValue("Theme"), out ThemeMode theme) && Enum.IsDefined(theme)
            ? theme
            : ThemeMode.System;
        set => settings.SetValue("Theme", value.ToString());
    }
}
