/*
 * Kind of an item met while browsing, from folders and tracks to presets and radio.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

public enum BrowseItemType
{
    Folder,
    Track,
    Station,
    Artist,
    Album,
    Playlist,
    Genre,
    Preset,
    Radio
}
