/*
 * String ids naming the settings tabs. Copy each value exactly, including its case, when referring
 * to a tab.
 */
namespace ValsaNia.Contracts.Features.Settings;

public static class SettingTabs
{
    public const string General = "general";
    public const string About = "about";
    public const string FavoriteDevices = "favorite-devices";
    public const string License = "license";
    public const string Presets = "Presets";
    public const string Updates = "updates";
}
