/*
 * Starts local-file playback on one audio component and returns how many files it queued. The
 * component must be active, connected, offer the local-file playback capability and be networked
 * with a non-blank hostname. The selected path's playable files are then kept only if the
 * capability supports their extension. A single file is served as one stream, while several become
 * a named playlist. In both cases the stream server builds the resource first, the registry
 * session is begun before the device is asked to play, and that session is cancelled if the play
 * call throws.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.MediaBrowser.Services;

internal sealed class LocalFilePlaybackService(
    IAudioComponentManager audioComponentManager,
    IAudioComponentCapabilitiesResolver capabilitiesResolver,
    FileBrowserService fileBrowser,
    LocalFileStreamServer streamServer,
    ValsaNiaStreamPlaybackRegistry playbackRegistry)
{
    public async Task<int> PlayAsync(
        string audioComponentId,
        string selectedPath,
        CancellationToken cancellationToken)
    {
        // The component is looked up among active components only, by exact string match on Id, so
        // an unknown or inactive id fails here before the status check.
        var device = audioComponentManager.ActiveComponents.FirstOrDefault(item => item.Id == audioComponentId)
            ?? throw new InvalidOperationException("The selected playback device is not active.");
        if (device.Status != AudioComponentStatus.Connected)
        {
            throw new InvalidOperationException("The selected playback device is not connected.");
        }

        var capability = capabilitiesResolver.GetCapabilitiesFor(device).FindCapability<ILocalFilePlaybackCapability>()
            ?? throw new InvalidOperationException("The selected device cannot play local file streams.");
        // The hostname is handed to the stream server when the resource is created, so a device
        // with the capability but without a usable hostname is still rejected.
        if (device is not INetworkedAudioComponent networkedDevice || string.IsNullOrWhiteSpace(networkedDevice.Hostname))
        {
            throw new InvalidOperationException("The selected device has no network address.");
        }

        // The order returned by GetPlayableFiles survives the extension filter and becomes the
        // playlist order.
        var playableFiles = fileBrowser.GetPlayableFiles(selectedPath)
            .Where(file => capability.SupportsFileExtension(Path.GetExtension(file)))
            .ToList();
        if (playableFiles.Count == 0)
        {
            throw new InvalidOperationException("No supported audio files were found in the selection.");
        }

        if (playableFiles.Count == 1)
        {
            string filePath = playableFiles[0];
            var sessionId = Guid.NewGuid();
            LocalFileStreamResource resource = await streamServer.CreateSessionStreamResourceAsync(
                filePath,
                networkedDevice.Hostname,
                sessionId,
                cancellationToken).ConfigureAwait(false);
            // The session is registered before PlayLocalFileAsync runs, so requests or
            // observations that arrive while the play call is in progress can find it. The
            // playlist URI is null because one track has no playlist to match.
            playbackRegistry.BeginSession(
                sessionId,
                audioComponentId,
                [new ValsaNiaStreamTrackRegistration(resource.FilePath, resource.StreamUri)],
                playlistUri: null);

            try
            {
                await capability.PlayLocalFileAsync(
                    resource.StreamUri,
                    Path.GetFileNameWithoutExtension(filePath),
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Removing the session keeps the registry from overriding now-playing and queue
                // data for a device that never started the stream; the exception then propagates
                // unchanged.
                playbackRegistry.CancelSession(sessionId);
                throw;
            }
            return 1;
        }

        // A directory selection names the playlist after the folder, so "C:\Music\Jazz" gives
        // "Jazz"; any other selection gets a fixed label.
        var playlistName = Directory.Exists(selectedPath)
            ? new DirectoryInfo(selectedPath).Name
            : "Selected files";
        var playlistSessionId = Guid.NewGuid();
        LocalFilePlaylistResource playlistResource = await streamServer.CreateSessionPlaylistResourceAsync(
            playableFiles,
            playlistName,
            networkedDevice.Hostname,
            playlistSessionId,
            cancellationToken).ConfigureAwait(false);
        // Each track registers its stream URI plus the playlist's URI for that index, which the
        // registry returns as the next or previous navigation target. The playlist URI is
        // registered for whole-playlist matching.
        playbackRegistry.BeginSession(
            playlistSessionId,
            audioComponentId,
            [.. playlistResource.Tracks.Select((track, index) =>
                new ValsaNiaStreamTrackRegistration(
                track.FilePath,
                track.StreamUri,
                playlistResource.GetPlaybackUri(index)))],
            playlistResource.PlaylistUri);

        try
        {
            await capability.PlayLocalPlaylistAsync(
                playlistResource.PlaylistUri,
                playlistName,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            playbackRegistry.CancelSession(playlistSessionId);
            throw;
        }
        // This counts the files left after extension filtering, not everything under the selected
        // path.
        return playableFiles.Count;
    }
}
