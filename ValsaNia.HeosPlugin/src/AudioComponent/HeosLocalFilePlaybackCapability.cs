/*
 * Lets the host play a local media file on a HEOS player by handing the player a stream URI, and
 * reports which file extensions it accepts. Extension checks add a leading dot when it is missing
 * and then look the result up in a fixed set. Playback reads the component's client and player id
 * at call time, so it only works while the component holds a connected client.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal sealed class HeosLocalFilePlaybackCapability : ILocalFilePlaybackCapability, IHeosAudioComponentCapability
{
    /// <summary>
    /// The case-insensitive comparer makes ".MP3" and ".mp3" match the same entry.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".flac", ".wav", ".m4a", ".aac", ".wma", ".aif", ".aiff"
        };

    private HeosAudioComponent _audioComponent;

    public HeosLocalFilePlaybackCapability(HeosAudioComponent audioComponent) => _audioComponent = audioComponent;

    public string AudioComponentId => _audioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// For example, "flac" becomes ".flac" and matches, while an empty string becomes "." and does
    /// not.
    /// </summary>
    public bool SupportsFileExtension(string fileExtension) => SupportedExtensions.Contains(NormalizeExtension(fileExtension));

    public async Task PlayLocalFileAsync(Uri streamUri, string displayName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(streamUri);
        var heosClient = _audioComponent.HeosClient
            ?? throw new InvalidOperationException("The HEOS device is not connected.");
        // The player is given the URI's absolute form, and a false reply from the device becomes
        // an exception instead of a silent return.
        var succeeded = await heosClient.PlayUrlAsync(_audioComponent.PlayerId, streamUri.AbsoluteUri, cancellationToken).ConfigureAwait(false);
        if (!succeeded)
        {
            throw new InvalidOperationException("The HEOS device rejected the local media stream.");
        }
    }

    public void Connect() { }
    public void Disconnect() { }

    /// <summary>
    /// Only a missing leading dot is added here, and letter case is left to the set's comparer.
    /// </summary>
    private static string NormalizeExtension(string extension) =>
        extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
}
