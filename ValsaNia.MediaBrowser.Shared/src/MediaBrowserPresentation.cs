namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// Adapts the host feature registry to the Media Browser application facade
/// and creates the platform-specific view instance.
/// </summary>
internal sealed class MediaBrowserPresentation<TView>(
    ValsaNia.Contracts.Features.IFeatureViewRegistry<TView> views,
    Func<TView> createView) : IMediaBrowserPresentation, ValsaNia.Contracts.Features.IFeatureView<TView>
    where TView : class
{
    /// <summary>
    /// This id is the key for Unregister and Activate, so it must match the one used in Register.
    /// </summary>
    public string Id => "media-browser";

    public string DisplayName => "Media Browser";

    /// <summary>
    /// Sort position among the host's feature views.
    /// </summary>
    public int Order => 1;

    /// <summary>
    /// Vector path data for the navigation icon, drawn in a 16 by 16 box.
    /// </summary>
    public string IconPathData =>
        "M8,1 A7,7 0 1 0 8.001,1 Z M1,8 L15,8 M8,1 C4,4 4,12 8,15 M8,1 C12,4 12,12 8,15";

    public void Register() => views.Register(this);

    public void Unregister() => views.Unregister(Id);

    public void Show() => views.Activate(Id);

    public TView CreateView() => createView();
}
