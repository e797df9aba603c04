/*
 * Type of a single search result: track, album, artist or playlist.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

public enum SearchResultType
{
    Track,
    Album,
    Artist,
    Playlist
}
