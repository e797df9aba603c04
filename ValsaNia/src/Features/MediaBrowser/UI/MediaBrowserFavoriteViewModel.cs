using System.Windows.Input;
using System.Windows.Media;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>Display model for a bookmarked folder or file.</summary>
internal sealed class MediaBrowserFavoriteViewModel
{
    public required string Name { get; init; }

    public required string Detail { get; init; }

    public string IconGlyph { get; init; } = "\uE734";

    public ImageSource? ShellIcon { get; init; }

    /// <summary>Thumbnail URL for the favorite, when available.</summary>
    public string? ImageUrl { get; init; }

    public required ICommand NavigateCommand { get; init; }

    public required ICommand RemoveCommand { get; init; }
}
