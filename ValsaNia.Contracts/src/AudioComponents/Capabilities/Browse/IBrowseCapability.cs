/*
 * Browsing capability: list root categories, page through a container by id, then play a returned
 * BrowseItem with a PlaybackAction imported from the search namespace.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

public interface IBrowseCapability : ICapability
{
    Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesAsync(CancellationToken cancellationToken);
    Task<BrowseResult> BrowseAsync(string containerId, int page, int pageSize, CancellationToken cancellationToken);
    Task PlayItemAsync(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken);
}
