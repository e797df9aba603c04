/*
 * Mirrors the pages in a plugin settings registry into the settings workspace, making one view per
 * page id. It refreshes when the registry is built and again on each Changed event. It removes
 * pages that disappear and adds new ones. Views are disposed on removal and when the composition
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Presentation.Settings;

namespace ValsaNia.Desktop.Settings;

internal sealed class PluginSettingsComposition : IDisposable
{
    private readonly IPluginSettingsRegistry<Control> registry;
    private readonly SettingsWorkspaceViewModel workspace;
    private readonly Dictionary<string, Control> views = [];

    public PluginSettingsComposition(
        IPluginSettingsRegistry<Control> registry,
        SettingsWorkspaceViewModel workspace)
    {
        this.registry = registry;
        this.workspace = workspace;
        registry.Changed += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        // The ids are copied with ToArray before the loop because removing from views while
        // enumerating its Keys would throw.
        foreach (var removed in views.Keys.Where(id => registry.Pages.All(page => page.Id != id)).ToArray())
        {
            workspace.Unregister(removed);
            if (views.Remove(removed, out var view)) (view as IDisposable)?.Dispose();
        }
        // A page whose id already has a view is not recreated, so changes to its title or order
        // are not picked up here.
        foreach (var page in registry.Pages.Where(page => !views.ContainsKey(page.Id)))
        {
            var view = page.CreateView();
            views.Add(page.Id, view);
            workspace.Register(new SettingsSection(
                page.Id, page.Title, page.IconUri, page.Order, page.IconColorType), view);
        }
    }

    public void Dispose()
    {
        registry.Changed -= Refresh;
        foreach (var disposable in views.Values.OfType<IDisposable>()) disposable.Dispose();
        views.Clear();
    }
}
