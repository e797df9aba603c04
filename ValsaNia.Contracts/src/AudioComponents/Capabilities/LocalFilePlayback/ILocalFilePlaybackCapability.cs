/*
 * Capability contract for playing a local file or playlist from a URI under a given display name.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

public interface ILocalFilePlaybackCapability : ICapability
{
    bool SupportsFileExtension(string fileExtension);

    Task PlayLocalFileAsync(
        Uri streamUri,
        string displayName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default implementation passes the playlist URI unchanged to PlayLocalFileAsync, and an
    /// implementer may override it.
    /// </summary>
    Task PlayLocalPlaylistAsync(
        Uri playlistUri,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        return PlayLocalFileAsync(playlistUri, displayName, cancellationToken);
    }
}
