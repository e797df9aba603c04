/*
 * Bit flags for browse categories; values combine, e.g. Albums|Radio is 1+16=17.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

[Flags]
public enum BrowseCategoryTag
{
    None = 0,
    Albums = 1 << 0,
    Artists = 1 << 1,
    Genres = 1 << 2,
    Playlists = 1 << 3,
    Radio = 1 << 4,
    Folders = 1 << 5
}
