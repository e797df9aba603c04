/*
 * Holds the plugin settings pages for one view type. Pages register as objects, unregister by
 * string id, and Changed signals updates.
 */
using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Settings;

public interface IPluginSettingsRegistry<TView> where TView : class
{
    IReadOnlyList<PluginSettingsPage<TView>> Pages { get; }
    event Action Changed;

    void Register(PluginSettingsPage<TView> page);
    void Unregister(string id);
}
