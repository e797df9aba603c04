using System.Collections.Generic;
using System.Windows.Media;
using ValsaNia.Controls;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
///     Common contract for items displayed in the MediaBrowser content viewer columns and
///     across all navigation source types.
/// </summary>
internal abstract class MediaBrowserContentItemViewModel : BaseViewModel
{
    private bool _isFavorite;

    /// <summary>
    /// HasContextActions depends on this, so an item with no utilities and no other capability
    /// shows no context menu.
    /// </summary>
    public bool HasUtilities => Utilities.Count > 0;

    /// <summary>Whether this item can be bookmarked (tree node or local file/folder path).</summary>
    public bool CanFavorite { get; init; }

    public abstract string ContentName { get; }

    public virtual string ContentSecondaryText => string.Empty;

    public virtual string ContentTypeText => string.Empty;

    public virtual string ContentDetailText => string.Empty;

    public virtual System.Windows.Media.Imaging.BitmapImage? ContentRegistrationIcon => null;

    public virtual ImageSource? ContentShellIcon => null;

    /// <summary>Remote thumbnail URL, when provided by the source.</summary>
    public virtual string? ContentImageUrl => null;

    public virtual string ContentIconGlyph => "\uE8D6";

    public virtual SolidColorBrush? ContentStatusColor => null;

    public virtual string? ContentStatusText => null;

    public virtual bool ShowContentStatusBadge => false;

    public virtual bool IsContentStatusAnimating => false;

    public virtual bool CanOpenContent => false;

    public virtual bool CanOpenInExplorer => false;

    public virtual bool CanPlayContent => false;

    public virtual bool SupportsQueueActions => false;

    /// <summary>
    /// Queue actions need both a playable item and a source that supports queueing.
    /// </summary>
    public bool CanQueueContent => CanPlayContent && SupportsQueueActions;

    public bool HasContextActions =>
        CanOpenContent || CanOpenInExplorer || CanPlayContent || CanFavorite || HasUtilities;

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            // The menu label is raised only on a real change, keeping it in step with IsFavorite.
            if (SetField(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(FavoriteMenuText));
            }
        }
    }

    /// <summary>Context menu label for the favorite toggle.</summary>
    public string FavoriteMenuText => IsFavorite ? "Remove from favorites" : "Add to favorites";

    /// <summary>Source-specific context actions.</summary>
    public IReadOnlyList<MediaBrowserUtilityViewModel> Utilities { get; init; } =
        System.Array.Empty<MediaBrowserUtilityViewModel>();
}
