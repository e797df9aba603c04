/*
 * Registry of feature views with register, unregister and activate by id; Changed has no
 * arguments, and ActivationRequested passes a string id.
 */
namespace ValsaNia.Contracts.Features;

public interface IFeatureViewRegistry<TView> 
    where TView : class
{
    IReadOnlyList<IFeatureView<TView>> Views { get; }
    event Action Changed;
    event Action<string> ActivationRequested;
    void Register(IFeatureView<TView> view);
    void Unregister(string id);
    void Activate(string id);
}
