namespace ValsaNia.Features.QueueManagement.Controls;

/// <summary>
/// View model for a track item in the queue.
/// </summary>
public class QueueTrackItemViewModel
{
    /// <summary>
    /// The position of the track in the queue.
    /// </summary>
    public int Position { get; init; }

    /// <summary>
    /// The track's title.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// The track's artist.
    /// </summary>
    public string Artist { get; init; } = string.Empty;

    /// <summary>
    /// The track's album.
    /// </summary>
    public string Album { get; init; } = string.Empty;

    /// <summary>
    /// Combined artist and album display string.
    /// </summary>
    public string ArtistAlbumText =>
        !string.IsNullOrEmpty(Album) ? $"{Artist} — {Album}" : Artist;

    /// <summary>
    /// Formatted duration.
    /// </summary>
    public string Duration { get; init; } = string.Empty;

    /// <summary>
    /// Source identifier.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Source display name.
    /// </summary>
    public string SourceName { get; init; } = string.Empty;

    /// <summary>
    /// URL to the album art.
    /// </summary>
    public string? AlbumArtUrl { get; init; }

    /// <summary>
    /// The provider-specific queue track ID.
    /// </summary>
    public string QueueId { get; init; } = string.Empty;

    /// <summary>
    /// Whether this track was added by the user.
    /// </summary>
    public bool IsUserQueued { get; init; }

    /// <summary>
    /// Whether this item is editable.
    /// </summary>
    public bool CanEdit { get; init; }
}
