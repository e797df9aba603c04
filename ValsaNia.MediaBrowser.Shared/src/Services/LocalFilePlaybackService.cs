/*
 * Starts playback of a local file or folder on an audio component that is active, connected,
 * networked and able to play local file streams, handing it only the files whose extensions it
 * supports. A single file is served as one stream resource, and two or more are served as a
 * playlist resource. In both cases a playback session is registered before the device's play
 * action runs, and that session is cancelled and the exception rethrown if the action fails.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Plays a local file or folder on the selected networked <see cref="IAudioComponent"/> by serving the playable
/// files through the local file stream server and invoking the component's <see cref="ILocalFilePlaybackCapability"/>.
/// </summary>
internal sealed class LocalFilePlaybackService(
    IAudioComponentManager audioComponentManager,
    IAudioComponentCapabilitiesResolver capabilitiesResolver,
    FileBrowserService fileBrowser,
    LocalFileStreamServer streamServer,
    IValsaNiaStreamPlaybackSessions playbackRegistry,
    IAudioComponentActionExecutor actionExecutor)
{
    /// <summary>
    /// Checks run in a fixed order: active, connected, capable, has a hostname, has at least one
    /// supported file. Each failed check throws InvalidOperationException before any resource or
    /// session is created.
    /// </summary>
    public async Task<int> PlayAsync(string audioComponentId, string selectedPath, CancellationToken cancellationToken)
    {
        IAudioComponent component = audioComponentManager.ActiveComponents.FirstOrDefault(item => item.Id == audioComponentId)
            ?? throw new InvalidOperationException("The selected playback device is not active.");

        if (component.Status != AudioComponentStatus.Connected)
            throw new InvalidOperationException("The selected playback device is not connected.");

        ILocalFilePlaybackCapability capability = capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<ILocalFilePlaybackCapability>()
            ?? throw new InvalidOperationException("The selected device cannot play local file streams.");

        // The hostname is required because both resource-creation calls below take it.
        if (component is not INetworkedAudioComponent networked || string.IsNullOrWhiteSpace(networked.Hostname))
            throw new InvalidOperationException("The selected device has no network address.");

        // The capability decides which files are supported. Path.GetExtension includes the leading
        // dot, so a folder with three files, two of them supported, yields a list of two.
        List<string> playableFiles = fileBrowser.GetPlayableFiles(selectedPath)
            .Where(file => capability.SupportsFileExtension(Path.GetExtension(file)))
            .ToList();

        if (playableFiles.Count == 0)
            throw new InvalidOperationException("No supported audio files were found in the selection.");

        if (playableFiles.Count == 1)
        {
            string filePath = playableFiles[0];
            Guid sessionId = Guid.NewGuid();
            LocalFileStreamResource resource = await streamServer.CreateSessionStreamResourceAsync(
                filePath,
                networked.Hostname,
                sessionId,
                cancellationToken).ConfigureAwait(false);

            // A single track has no per-track playback URI, and its session has no playlist URI.
            playbackRegistry.BeginSession(
                sessionId,
                audioComponentId,
                [new ValsaNiaStreamTrackRegistration(resource.FilePath, resource.StreamUri, null)],
                playlistUri: null);

            try
            {
                // The executor hands the lambda a capability instance and a token, so the
                // capability resolved above is used only for the checks.
                await actionExecutor.ExecuteAsync<ILocalFilePlaybackCapability>(
                    audioComponentId,
                    (currentCapability, token) => currentCapability.PlayLocalFileAsync(
                        resource.StreamUri,
                        Path.GetFileNameWithoutExtension(filePath),
                        token),
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including cancellation, cancels the session that was just
                // registered. The bare throw then rethrows the original exception with its stack
                // trace.
                playbackRegistry.CancelSession(sessionId);
                throw;
            }

            return 1;
        }

        // A folder selection names the playlist after the folder; any other selection gets a
        // generic name.
        string playlistName = Directory.Exists(selectedPath)
            ? new DirectoryInfo(selectedPath).Name
            : "Selected files";
        Guid playlistSessionId = Guid.NewGuid();
        LocalFilePlaylistResource playlistResource = await streamServer.CreateSessionPlaylistResourceAsync(
            playableFiles,
            playlistName,
            networked.Hostname,
            playlistSessionId,
            cancellationToken).ConfigureAwait(false);

        // Each track is paired with the playback URI at its own index, so track 0 is registered
        // with GetPlaybackUri(0).
        playbackRegistry.BeginSession(
            playlistSessionId,
            audioComponentId,
            playlistResource.Tracks.Select((track, index) => new ValsaNiaStreamTrackRegistration(
                track.FilePath,
                track.StreamUri,
                playlistResource.GetPlaybackUri(index))).ToArray(),
            playlistResource.PlaylistUri);

        try
        {
            await actionExecutor.ExecuteAsync<ILocalFilePlaybackCapability>(
                audioComponentId,
                (currentCapability, token) => currentCapability.PlayLocalPlaylistAsync(
                    playlistResource.PlaylistUri,
                    playlistName,
                    token),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            playbackRegistry.CancelSession(playlistSessionId);
            throw;
        }

        // Returns the number of supported files handed to the stream server, for example 5 when
        // five of the selected files pass the extension filter.
        return playableFiles.Count;
    }
}
