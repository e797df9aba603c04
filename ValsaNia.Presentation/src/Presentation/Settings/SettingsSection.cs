using ValsaNia.Features.Settings;

namespace ValsaNia.Presentation.Settings;

/// <summary>
/// Common base for everything shown in the settings menu list, so sections and separators can share
/// one collection.
/// </summary>
public abstract record SettingsNavigationItem
{
    /// <summary>
    /// Gets whether this item is a non-navigable section separator.
    /// </summary>
    public bool IsSeparator => this is SettingsSectionSeparator;
}

/// <summary>
/// Marks a visual boundary between primary and secondary settings sections.
/// </summary>
public sealed record SettingsSectionSeparator : SettingsNavigationItem;

/// <summary>
/// Order also chooses the group: zero or positive is primary, negative is secondary and shown below
/// the separator.
/// </summary>
public sealed record SettingsSection(
    string Id,
    string Title,
    string IconUri,
    int Order,
    IconColorType IconColorType = IconColorType.Color,
    double IconRotation = 0) : SettingsNavigationItem
{
    /// <summary>
    /// Gets whether negative order places the section below the separator.
    /// </summary>
    public bool IsSecondary => Order < 0;
}
