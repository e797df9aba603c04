/*
 * Describes a plugin settings page whose view comes from the CreateView factory; the icon color
 * defaults to white.
 */
using ValsaNia.Features.Settings;

namespace ValsaNia.Contracts.Features.Settings;

public sealed record PluginSettingsPage<TView>(
    string Id,
    string Title,
    string IconUri,
    int Order,
    Func<TView> CreateView,
    IconColorType IconColorType = IconColorType.White) where TView : class;
