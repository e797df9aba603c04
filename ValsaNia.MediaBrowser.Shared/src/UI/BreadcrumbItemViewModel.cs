/*
 * Holds one breadcrumb segment: an id and name fixed at creation, plus either a file-browser path
 * or a navigation node it refers to. IsLast is the only mutable member, and it raises a change
 * notification only when its value changes.
 */
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Presentation;
using ValsaNia.Presentation.General;

namespace ValsaNia.Features.MediaBrowser.UI;

internal class BreadcrumbItemViewModel<TImage, TBrush> : BaseViewModel, IBreadcrumbItem
    where TImage : class
    where TBrush : class
{
    private bool _isLast;
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsFileBrowserLocation { get; init; }
    public string? FileBrowserPath { get; init; }
    public MediaBrowserNavNodeViewModel<TImage, TBrush>? NavNode { get; init; }
    public bool IsLast
    {
        get => _isLast;
        set => SetField(ref _isLast, value);
    }
}
