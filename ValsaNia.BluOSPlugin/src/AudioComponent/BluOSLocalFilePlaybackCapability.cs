/*
 * Plays local files on a BluOS player by handing a stream URI to the player's play-URL command,
 * and reports whether a file extension belongs to a fixed set of audio formats. Connect and
 * Disconnect do nothing because no subscriptions are held.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

internal sealed class BluOSLocalFilePlaybackCapability(BluOSAudioComponent audioComponent) :
	ILocalFilePlaybackCapability, IBluOSAudioComponentCapability
{
	private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".mp3", ".flac", ".wav",
		".m4a", ".aac", ".wma",
		".ogg", ".opus",
		".aif", ".aiff"
	};

	public string AudioComponentId => audioComponent.Id;
	public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

	public bool SupportsFileExtension(string fileExtension) =>
		SupportedExtensions.Contains(NormalizeExtension(fileExtension));

	public async Task PlayLocalFileAsync(Uri streamUri, string displayName, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(streamUri);

		cancellationToken.ThrowIfCancellationRequested();

		if (!audioComponent.TryGetBluPlayer(out var player))
		{
			throw new InvalidOperationException("The BluOS device is not connected.");
		}

		var playUrl = "/Play?url=" + Uri.EscapeDataString(streamUri.AbsoluteUri);
		await player.MusicBrowser.PlayURL(playUrl).ConfigureAwait(false);
	}

	public void Connect() { }
	public void Disconnect() { }

	/// <summary>
	/// Both "flac" and ".flac" become ".flac"; letter case is handled by the set's comparer.
	/// </summary>
	private static string NormalizeExtension(string @extension) =>
		@extension.StartsWith('.') ? @extension : "." + @extension;
}
