namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// Exposes the media browser presentation to other features.
/// </summary>
internal interface IMediaBrowserPresentation
{
    void Register();
    void Unregister();

    void Show();
}
