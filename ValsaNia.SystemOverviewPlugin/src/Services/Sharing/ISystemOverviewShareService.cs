#if WINDOWS
using System.Windows;
#endif

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Sharing;

/// <summary>Target social networks for the quick-share buttons.</summary>
public enum SocialMediaPlatform
{
    /// <summary>
    /// Each member selects which platform's share page OpenSocialMedia opens; the enum is public,
    /// so callers outside the plugin may pass any value.
    /// </summary>
    Facebook,
    X,
    LinkedIn,
    WhatsApp,
    Reddit
}

#if WINDOWS
/// <summary>
/// Copies, saves and shares the rendered system overview image.
/// </summary>
internal interface ISystemOverviewShareService
{
    /// <summary>Renders and places the overview image on the clipboard.</summary>
    void CopyToClipboard(SystemOverviewExportSource source);

    /// <summary>
    /// Renders and saves the overview image to a user-chosen PNG file.
    /// </summary>
    bool SaveToFile(SystemOverviewExportSource source, Window? owner);

    /// <summary>
    /// Opens the platform's share page.
    /// </summary>
    void OpenSocialMedia(SocialMediaPlatform platform);
}
#endif
