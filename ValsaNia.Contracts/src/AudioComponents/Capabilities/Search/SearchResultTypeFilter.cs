/*
 * Flag filter for search result types; All is 1|2|4|8 = 15, and None is 0.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

[Flags]
public enum SearchResultTypeFilter
{
    None = 0,
    Tracks = 1 << 0,
    Albums = 1 << 1,
    Artists = 1 << 2,
    Playlists = 1 << 3,
    All = Tracks | Albums | Artists | Playlists
}
