/*
 * Searches with a type filter and plays a chosen result using a PlaybackAction; both calls are
 * cancellable.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

public interface ISearchCapability : ICapability
{
    Task<SearchResults> SearchAsync(string query, SearchResultTypeFilter filter, CancellationToken cancellationToken);
    Task PlayItemAsync(SearchResultItem item, PlaybackAction action, CancellationToken cancellationToken);
}
