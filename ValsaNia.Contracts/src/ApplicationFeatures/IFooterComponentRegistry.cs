/*
 * Registry of footer views: Add takes a view and an integer weight, Remove takes the view; Changed
 * carries no arguments.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public interface IFooterComponentRegistry<TView> where TView : class
{
    IReadOnlyList<TView> Components { get; }
    event Action Changed;
    void Add(TView component, int weight);
    void Remove(TView component);
}
