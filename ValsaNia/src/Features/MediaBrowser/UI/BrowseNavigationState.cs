using System.Collections.Generic;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
/// Represents the items, breadcrumbs and selected node of a browse location
/// </summary>
internal class BrowseNavigationState
{
    /// <summary>
    /// Lists default to empty, so a state created without items or breadcrumbs is never null.
    /// </summary>
    public List<BrowseItemViewModel> Items { get; init; } = [];
    public List<BreadcrumbItemViewModel> Breadcrumbs { get; init; } = [];
    /// <summary>
    /// Null when the location has no tree node selected.
    /// </summary>
    public MediaBrowserNavNodeViewModel? SelectedNavNode { get; init; }
}
