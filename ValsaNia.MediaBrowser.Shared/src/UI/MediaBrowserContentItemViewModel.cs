/*
 * The base display contract shared by browse results and file-browser entries. Each Content member
 * defaults to empty, null or false, and subclasses override only what they supply. The derived
 * flags combine these, so the context menu appears only when at least one action applies.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

internal abstract class MediaBrowserContentItemViewModel<TImage, TBrush> : BaseViewModel
    where TImage : class
    where TBrush : class
{
    private bool _isFavorite;

    public abstract string ContentName { get; }
    public virtual string ContentSecondaryText => string.Empty;
    public virtual string ContentTypeText => string.Empty;
    public virtual string ContentDetailText => string.Empty;
    public IReadOnlyList<MediaBrowserUtilityViewModel<TImage, TBrush>> Utilities { get; init; }
        = [];
    public bool HasUtilities => Utilities.Count > 0;
    public virtual TImage? ContentRegistrationIcon => null;
    public virtual TImage? ContentShellIcon => null;
    public virtual string? ContentImageUrl => null;
    public virtual string ContentIconGlyph => "\uE8D6";
    public virtual TBrush? ContentStatusColor => null;
    public virtual string? ContentStatusText => null;
    public virtual bool ShowContentStatusBadge => false;
    public virtual bool IsContentStatusAnimating => false;
    public virtual bool CanOpenContent => false;
    public virtual bool CanOpenInExplorer => false;
    public virtual bool CanPlayContent => false;
    public virtual bool SupportsQueueActions => false;
    public bool CanFavorite { get; init; }
    /// <summary>
    /// Queueing needs both a playable item and a subclass that opts in through
    /// SupportsQueueActions.
    /// </summary>
    public bool CanQueueContent => CanPlayContent && SupportsQueueActions;
    public bool HasContextActions =>
        CanOpenContent || CanOpenInExplorer || CanPlayContent || CanFavorite || HasUtilities;

    protected MediaBrowserContentItemViewModel()
    {
    }

    /// <summary>
    /// Changing the favourite flag also notifies FavoriteMenuText, so the menu label switches
    /// between add and remove.
    /// </summary>
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (!SetField(ref _isFavorite, value)) return;
            OnPropertyChanged(nameof(FavoriteMenuText));
        }
    }

    public string FavoriteMenuText => IsFavorite ? "Remove from favorites" : "Add to favorites";
}
