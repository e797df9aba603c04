/*
 * Lists the kinds of navigation tree nodes and the top-level navigation categories.
 */
namespace ValsaNia.Features.MediaBrowser.UI;

internal enum MediaBrowserNavNodeKind
{
    Device,
    FileBrowserRoot,
    FileBrowserFolder,
    Category,
    Container,
    Item,
    Placeholder,
    Error,
}

internal enum NavigationCategory
{
    Browse,
    Services,
    Search,
}
