using ValsaNia.Contracts.Features.Theming;

namespace ValsaNia.Contracts.Features.Settings;

public interface IGeneralUserSettings
{
    /// <summary>
    /// Read-only here, unlike Theme.
    /// </summary>
    bool ExtendedLoggingEnabled { get; }

    /// <summary>
    /// The user's chosen theme mode.
    /// </summary>
    ThemeMode Theme { get; set; }
}
