using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Features.MediaBrowser.Services;

internal sealed record LocalFileStreamResource(string FilePath, Uri StreamUri);

/// <summary>
/// A playlist of local audio files served from a single media URI.
/// </summary>
/// <param name="PlaylistUri">The media URI of the playlist.</param>
/// <param name="Tracks">The audio files of the playlist, in playback order.</param>
internal sealed record LocalFilePlaylistResource(Uri PlaylistUri, IReadOnlyList<LocalFileStreamResource> Tracks)
{
    /// <summary>
    /// The media URI playback of the track at the given position starts from. The first track
    /// plays from the playlist URI; any other track passes its position as the start query.
    /// </summary>
    public Uri GetPlaybackUri(int trackIndex)
    {
        // Valid positions run from 0 to Tracks.Count - 1, so an empty playlist rejects every
        // index.
        if (trackIndex < 0 || trackIndex >= Tracks.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(trackIndex));
        }

        if (trackIndex == 0)
        {
            return PlaylistUri;
        }

        // Replaces any query already on the playlist URI. For example, index 2 yields "?start=2".
        // Invariant culture keeps the digits locale-independent.
        UriBuilder builder = new UriBuilder(PlaylistUri)
        {
            Query = "start=" + trackIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        return builder.Uri;
    }
}
