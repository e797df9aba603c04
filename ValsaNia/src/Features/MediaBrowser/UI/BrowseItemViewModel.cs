/*
 * Holds one browse result's display data in init-only properties and maps it onto the shared
 * content-item members, so generic content views can show its name, subtitle, type, source and
 * icon. The container and playable flags decide whether the item can be opened or played. Local
 * files turn off queue actions.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
/// Represents a browse item that can be a container or playable item
/// </summary>
internal class BrowseItemViewModel : MediaBrowserContentItemViewModel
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
    public string AudioComponentId { get; init; } = string.Empty;
    public bool IsLocalFile { get; init; }
    /// <summary>
    /// Queue actions are offered only when the item is not a local file.
    /// </summary>
    public override bool SupportsQueueActions => !IsLocalFile;
    public BrowseItem? BrowseItem { get; init; }

    /// <summary>
    /// Secondary text for subtitle display (e.g., "Artist • Album" for tracks, empty for containers)
    /// </summary>
    public string SubtitleText
    {
        get
        {
            // Artist "A" with Album "B" gives "A • B". With only one of them set, that value is
            // shown alone. With both null or empty, the result is an empty string.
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
    /// Icon glyph based on item type
    /// </summary>
    public string TypeIcon
    {
        get
        {
            // Radio and Podcast share one glyph, and any type not listed falls back to the same
            // glyph as Track.
            var icon = ItemType switch
            {
                BrowseItemType.Artist => "\uE93C",
                BrowseItemType.Album => "\uE77B",
                BrowseItemType.Track => "\uE8D6",
                BrowseItemType.Playlist => "\uE8FD",
                BrowseItemType.Folder => "\uEC4F",
                BrowseItemType.Radio => "\uEC05",
                BrowseItemType.Podcast => "\uEC05",
                BrowseItemType.File => "\uF12B",
                _ => "\uE8D6"
            };
            return icon;
        }
    }

    public override string ContentName => Name;
    public override string ContentSecondaryText => SubtitleText;
    public override string ContentTypeText => ItemType.ToString();
    /// <summary>
    /// Prefers the source device name and falls back to Ecosystem when the device name is null,
    /// empty or whitespace.
    /// </summary>
    public override string ContentDetailText => string.IsNullOrWhiteSpace(SourceDeviceName) ? Ecosystem : SourceDeviceName;
    public override string ContentImageUrl => ImageUrl!;
    public override string ContentIconGlyph => TypeIcon;
    /// <summary>
    /// Open and play are set independently from IsContainer and IsPlayable, so an item may allow
    /// both or neither.
    /// </summary>
    public override bool CanOpenContent => IsContainer;
    public override bool CanPlayContent => IsPlayable;
}
