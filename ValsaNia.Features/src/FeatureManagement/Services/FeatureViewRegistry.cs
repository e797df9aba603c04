/*
 * Keeps feature views sorted by Order and ignores a duplicate id. Changed is raised on each real
 * add or removal, and ActivationRequested only for registered ids.
 */
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.FeatureManagement.Services;

public sealed class FeatureViewRegistry<TView> : IFeatureViewRegistry<TView> where TView : class
{
    private readonly List<IFeatureView<TView>> _views = new();

    public IReadOnlyList<IFeatureView<TView>> Views => _views.AsReadOnly();

    public event Action? Changed;
    public event Action<string>? ActivationRequested;

    public void Register(IFeatureView<TView> view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (_views.Any(item => item.Id == view.Id)) return;

        // A new view goes before the first view with a larger Order, so equal Orders keep
        // registration order. Adding Order 3 to Orders 1,3 gives 1,3,3, with the new view last.
        var insertionIndex = _views.FindIndex(item => item.Order > view.Order);
        _views.Insert(insertionIndex < 0 ? _views.Count : insertionIndex, view);
        Changed?.Invoke();
    }

    public void Unregister(string id)
    {
        if (_views.RemoveAll(item => item.Id == id) > 0) Changed?.Invoke();
    }

    public void Activate(string id)
    {
        if (_views.Any(item => item.Id == id)) ActivationRequested?.Invoke(id);
    }
}
