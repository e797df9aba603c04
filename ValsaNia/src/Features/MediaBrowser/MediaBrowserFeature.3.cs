/*
 * Makes the media browser available as a selectable application mode. Activating the feature
 * registers this same object with the mode registry. The registry can then read its id, order and
 * icon and ask it to build the browser view.
 */
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Contracts.Features;
using ValsaNia.Features.MediaBrowser.UI;

namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// Registers the Media Browser as an application mode.
/// </summary>
class MediaBrowserFeature(
    IApplicationModeRegistry modeRegistry,
    IServiceProvider serviceProvider) : IFeature, IApplicationMode
{
    private readonly IApplicationModeRegistry _modeRegistry = modeRegistry;
    private readonly IServiceProvider _serviceProvider = serviceProvider;

    public string DisplayName => "Madia Browser";

    public Task ActivateAsync()
    {
        _modeRegistry.Register(this);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// These members are explicit, so they are visible only through IApplicationMode. The explicit
    /// DisplayName is a separate value from the public one declared above.
    /// </summary>
    string IApplicationMode.Id => "media-browser";
    string IApplicationMode.DisplayName => "Media Browser";
    int IApplicationMode.Order => 1;
    string? IApplicationMode.IconPathData =>
        "M8,1 A7,7 0 1 0 8.001,1 Z M1,8 L15,8 M8,1 C4,4 4,12 8,15 M8,1 C12,4 12,12 8,15";
    System.Windows.UIElement IApplicationMode.CreateContent(IServiceProvider services)
    {
        // The view is built with the provider captured at construction.
        return new MediaBrowserView(_serviceProvider);
    }
}
