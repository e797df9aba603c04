using System.Diagnostics;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Infrastructure;

/// <summary>
/// Opens links in the user's default browser (the shell decides). The campaign name is not used here.
/// </summary>
internal sealed class ExternalUrlService : IExternalUrlService
{
    public void OpenUrl(string url, string? campaignName = null) => OpenUrl(new Uri(url), campaignName);

    public void OpenUrl(Uri uri, string? campaignName = null) =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
}
