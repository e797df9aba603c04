/*
 * Lists the navigation categories the media browser offers: browse, services and search.
 */
namespace ValsaNia.Features.MediaBrowser.UI
{
    internal enum NavigationCategory
    {
        Browse,
        Services,
        Search
    }
}
