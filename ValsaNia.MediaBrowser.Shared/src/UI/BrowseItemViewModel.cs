/*
 * Wraps one browse result for display in the shared content list. Init-only properties carry the
 * item's metadata and its source, and the Content overrides map them onto the base view model's
 * display contract. The subtitle combines artist and album, the detail text prefers the source
 * device name over the ecosystem, and local files are kept out of queue actions.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

namespace ValsaNia.Features.MediaBrowser.UI;

internal class BrowseItemViewModel<TImage, TBrush> : MediaBrowserContentItemViewModel<TImage, TBrush>
    where TImage : class
    where TBrush : class
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string? ImageUrl { get; init; }
    public bool IsPlayable { get; init; }
    public bool IsContainer { get; init; }
    public BrowseItemType ItemType { get; init; }
    public string Ecosystem { get; init; } = string.Empty;
    public string SourceDeviceName { get; init; } = string.Empty;
    public bool IsLocalFile { get; init; }
    /// <summary>
    /// Local files can still be played but are never queued, because the base CanQueueContent needs
    /// this to be true as well as CanPlayContent.
    /// </summary>
    public override bool SupportsQueueActions => !IsLocalFile;
    public string AudioComponentId { get; init; } = string.Empty;
    public BrowseItem? BrowseItem { get; init; }

    /// <summary>
    /// For example, Artist "A" and Album "B" give "A • B"; only Album "B" gives "B"; when both are
    /// empty the result is an empty string.
    /// </summary>
    public string SubtitleText
    {
        get
        {
            if (!string.IsNullOrEmpty(Artist) && !string.IsNullOrEmpty(Album))
                return $"{Artist} • {Album}";
            if (!string.IsNullOrEmpty(Artist))
                return Artist;
            if (!string.IsNullOrEmpty(Album))
                return Album;
            return string.Empty;
        }
    }
    /// <summary>
    /// Any item type not listed falls back to the same glyph as Track.
    /// </summary>
    public string TypeIcon => ItemType switch
    {
        BrowseItemType.Artist => "\uE93C",
        BrowseItemType.Album => "\uE77B",
        BrowseItemType.Track => "\uE8D6",
        BrowseItemType.Playlist => "\uE8FD",
        BrowseItemType.Genre => "\uEC4F",
        BrowseItemType.Preset => "\uEC05",
        BrowseItemType.Station => "\uEC05",
        BrowseItemType.Folder => "\uF12B",
        _ => "\uE8D6"
    };

    public override string ContentName => Name;
    public override string ContentSecondaryText => SubtitleText;
    public override string ContentTypeText => ItemType.ToString();
    /// <summary>
    /// A blank or whitespace-only device name falls back to the ecosystem text.
    /// </summary>
    public override string ContentDetailText =>
        string.IsNullOrWhiteSpace(SourceDeviceName) ? Ecosystem : SourceDeviceName;
    public override string? ContentImageUrl => ImageUrl;
    public override string ContentIconGlyph => TypeIcon;
    public override bool CanOpenContent => IsContainer;
    public override bool CanPlayContent => IsPlayable;
}
