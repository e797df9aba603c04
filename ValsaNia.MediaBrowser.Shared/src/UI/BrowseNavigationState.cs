/*
 * A snapshot of one browse location: the selected navigation node, its items and its breadcrumbs.
 * Both lists default to empty rather than null.
 */
namespace ValsaNia.Features.MediaBrowser.UI;

internal class BrowseNavigationState<TImage, TBrush>
    where TImage : class
    where TBrush : class
{
    public MediaBrowserNavNodeViewModel<TImage, TBrush>? SelectedNavNode { get; init; }
    public List<BrowseItemViewModel<TImage, TBrush>> Items { get; init; } = [];
    public List<BreadcrumbItemViewModel<TImage, TBrush>> Breadcrumbs { get; init; } = [];
}
