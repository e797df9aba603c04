/*
 * Exposes the media browser as an application mode. When the feature is activated it adds itself
 * to the mode registry. The registry can then read the mode's id, display name, order and icon
 * geometry, and call CreateContent to build a MediaBrowserView. Deactivation completes at once and
 * does not touch the registry.
 */
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.MediaBrowser.UI;
using ValsaNia.Contracts.Features;

using System;
using System.Threading.Tasks;
using System.Windows;

namespace ValsaNia.Features.MediaBrowser;

internal class MediaBrowserFeature : IFeature, IApplicationMode
{
    private readonly IApplicationModeRegistry _modeRegistry;
    private readonly IServiceProvider _serviceProvider;

    public MediaBrowserFeature(IApplicationModeRegistry modeRegistry, IServiceProvider serviceProvider)
    {
        _modeRegistry = modeRegistry;
        _serviceProvider = serviceProvider;
    }

    string IApplicationMode.Id => "media-browser";
    string IApplicationMode.DisplayName => "Media Browser";
    int IApplicationMode.Order => 1;
    string IApplicationMode.IconPathData => "M8,1 A7,7 0 1 0 8.001,1 Z M1,8 L15,8 M8,1 C4,4 4,12 8,15 M8,1 C12,4 12,12 8,15";
    /// <summary>
    /// The view is built from the provider captured in the constructor. The services argument
    /// passed here is not used.
    /// </summary>
    UIElement IApplicationMode.CreateContent(IServiceProvider services) => new MediaBrowserView(_serviceProvider);

    /// <inheritdoc />
    public string DisplayName => "Madia Browser";

    /// <inheritdoc />
    public Task ActivateAsync()
    {
        _modeRegistry.Register(this);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }
}
