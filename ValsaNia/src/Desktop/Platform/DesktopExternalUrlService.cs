/*
 * Opens external URLs with the system shell through DesktopLinks, parsing string URLs into a Uri
 * first so both overloads pass the absolute URI.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopExternalUrlService : IExternalUrlService
{
    public void OpenUrl(string url, string? campaignName = null) => OpenUrl(new Uri(url), campaignName);
    public void OpenUrl(Uri uri, string? campaignName = null)
    {
        _ = DesktopLinks.OpenAsync(uri.AbsoluteUri);
    }
}
