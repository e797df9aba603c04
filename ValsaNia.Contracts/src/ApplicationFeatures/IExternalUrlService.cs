/*
 * Opens an external URL given as string or Uri, with an optional campaign name that defaults to
 * null.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public interface IExternalUrlService
{
    void OpenUrl(string url, string campaignName = null);
    void OpenUrl(Uri uri, string campaignName = null);
}
