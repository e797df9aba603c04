namespace ValsaNia.Contracts.Features.Theming;

/// <summary>
/// Represents the available theme modes
/// </summary>
public enum ThemeMode
{
    /// <summary>
    /// Dark is value 0, so it is default(ThemeMode).
    /// </summary>
    Dark,
    Light,
    /// <summary>
    /// Follows the operating system's appearance.
    /// </summary>
    System
}
