/*
 * An immutable display record for one favourite: its label, its detail, an optional glyph, shell
 * icon or image, and the commands that navigate to it or remove it.
 */
using System.Windows.Input;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

internal sealed class MediaBrowserFavoriteViewModel<TImage, TBrush>
    where TImage : class
    where TBrush : class
{
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public string IconGlyph { get; init; } = "\uE734";
    public TImage? ShellIcon { get; init; }
    public string? ImageUrl { get; init; }
    public required ICommand NavigateCommand { get; init; }
    public required ICommand RemoveCommand { get; init; }
}
