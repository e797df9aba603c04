using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.Settings.Services;

/// <summary>Ordered collection of plugin settings pages.</summary>
public sealed class PluginSettingsRegistry<TView> : IPluginSettingsRegistry<TView> where TView : class
{
    private readonly List<PluginSettingsPage<TView>> pages = [];

    public IReadOnlyList<PluginSettingsPage<TView>> Pages => pages.AsReadOnly();

    public event Action? Changed;

    /// <summary>Adds a page unless another page with the same ID already exists.</summary>
    public void Register(PluginSettingsPage<TView> page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // A duplicate ID is ignored silently, so the first registration wins and Changed is not
        // raised.
        if (pages.Any(item => item.Id == page.Id)) return;
        pages.Add(page);
        // Changed is raised only when the list really grows.
        Changed?.Invoke();
    }

    /// <summary>Removes the page with the supplied ID, if it exists.</summary>
    public void Unregister(string id)
    {
        // Unknown IDs are a no-op; Changed fires only when at least one page was removed.
        if (pages.RemoveAll(item => item.Id == id) > 0) Changed?.Invoke();
    }
}
