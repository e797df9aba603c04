/*
 * Activation registers this object as the media browser application mode. The mode supplies its
 * id, name, order and an icon path geometry, and builds a MediaBrowserView when its content is
 * requested.
 */
using System.Windows;
using ValsaNia.Contracts.Features;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.MediaBrowser.UI;

namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// Feature that provides a view to browse connected media servers and their media items.
/// </summary>
internal class MediaBrowserFeature : IFeature, IApplicationMode
{
    private readonly IApplicationModeRegistry _modeRegistry;
    private readonly IServiceProvider _serviceProvider;

    public MediaBrowserFeature(
        IApplicationModeRegistry modeRegistry,
        IServiceProvider serviceProvider)
    {
        _modeRegistry = modeRegistry;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// This is the feature's name. The mode's own name is set separately below.
    /// </summary>
    public string DisplayName => "Madia Browser";

    public Task ActivateAsync()
    {
        _modeRegistry.Register(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deactivation does not unregister the mode.
    /// </summary>
    public Task DeactivateAsync() => Task.CompletedTask;
    string IApplicationMode.Id => "media-browser";
    string IApplicationMode.DisplayName => "Media Browser";
    int IApplicationMode.Order => 1;
    string IApplicationMode.IconPathData =>
        "M8,1 A7,7 0 1 0 8.001,1 Z M1,8 L15,8 M8,1 C4,4 4,12 8,15 M8,1 C12,4 12,12 8,15";

    UIElement IApplicationMode.CreateContent(IServiceProvider services)
    {
        // The view gets the provider injected in the constructor, not the services argument.
        return new MediaBrowserView(_serviceProvider);
    }
}
