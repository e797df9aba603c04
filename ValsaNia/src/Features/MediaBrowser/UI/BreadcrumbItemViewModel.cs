using ValsaNia.Controls;
using ValsaNia.Controls.General;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
/// Represents a breadcrumb item for navigation
/// </summary>
internal class BreadcrumbItemViewModel : BaseViewModel, IBreadcrumbItem
{
    /// <summary>
    /// Backing field so changes raise property notification; the other properties are init-only and
    /// never change after creation.
    /// </summary>
    private bool _isLast;
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Whether this breadcrumb represents a file browser location
    /// </summary>
    public bool IsFileBrowserLocation { get; init; }

    /// <summary>
    /// Path for file browser breadcrumbs
    /// </summary>
    public string? FileBrowserPath { get; init; }

    /// <summary>
    /// Navigation node for tree breadcrumbs (all non-file-browser breadcrumbs)
    /// </summary>
    public MediaBrowserNavNodeViewModel? NavNode { get; init; }

    /// <summary>
    /// Whether this is the last breadcrumb in the navigation path (current location)
    /// </summary>
    public bool IsLast
    {
        get => _isLast;
        // Mutable because the last breadcrumb changes as items are appended or trimmed from the
        // path.
        set => SetField(ref _isLast, value);
    }
}
