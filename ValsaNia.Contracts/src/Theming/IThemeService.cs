using System;

namespace ValsaNia.Contracts.Features.Theming;

/// <summary>
/// Service interface for managing application theme
/// </summary>
public interface IThemeService
{
    /// <summary>
    /// Gets the current theme mode
    /// </summary>
    ThemeMode CurrentTheme { get; }

    /// <summary>
    /// Changes the application theme
    /// </summary>
    /// <param name="theme">The theme to apply</param>
    void SetTheme(ThemeMode theme);

    /// <summary>
    /// Event raised when theme changes
    /// </summary>
    event EventHandler<ThemeMode> ThemeChanged;
}
