using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// Represents the Media Browser onboard surface.
/// The view is supplied by the host so the plugin remains reusable and testable.
/// </summary>
internal sealed class MediaBrowserFeature : IFeature
{
    private readonly IMediaBrowserPresentation _presentation;
    private readonly IDispatcherService _dispatcher;

    public MediaBrowserFeature(
        IMediaBrowserPresentation presentation,
        IDispatcherService dispatcher)
    {
        _presentation = presentation;
        _dispatcher = dispatcher;
    }

    public string DisplayName => "Media Browser";

    /// <summary>
    /// Registration and removal run through the dispatcher so the host view registry is only
    /// touched on its UI thread.
    /// </summary>
    public Task ActivateAsync() =>
        _dispatcher.InvokeAsync(_presentation.Register);

    /// <summary>
    /// Deactivation mirrors activation; the view is unregistered by its id rather than by instance.
    /// </summary>
    public Task DeactivateAsync() =>
        _dispatcher.InvokeAsync(_presentation.Unregister);
}
