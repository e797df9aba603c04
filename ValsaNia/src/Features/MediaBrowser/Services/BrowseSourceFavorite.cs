/*
 * A positional record holding one saved browse favorite: the component and container it points to,
 * plus display details and image URL.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

namespace ValsaNia.Features.MediaBrowser.Services;

internal sealed record BrowseSourceFavorite(
    string AudioComponentId,
    string ContainerId,
    string Name,
    BrowseItemType ItemType,
    string Ecosystem,
    string SourceDeviceName,
    string ImageUrl);
