/*
 * Builds the fixed registration that lists the Spotify feature as a music-player audio component.
 * It sets both the local-software and online-service flags and carries an icon read from an
 * embedded PNG resource.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Presentation;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using System.Reflection;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

/// <summary>
/// Registers the Spotify integration for discovery.
/// </summary>
internal class SpotifyAudioComponentRegistration : AudioComponentRegistration
{
  public SpotifyAudioComponentRegistration( SpotifyFeature spotifyFeature )
    : base(
      SpotifyFeature.AudioComponentId,
      spotifyFeature,
      "Spotify",
      "Spotify Music Player",
      "Spotify",
      CreateIcon(),
      [AudioComponentType.MusicPlayer],
      "Spotify"
    ) => IsLocalSoftware = IsOnlineMusicService = true;

  private static ImageData CreateIcon()
  {
    using var stream = typeof( SpotifyAudioComponentRegistration ).Assembly.GetManifestResourceStream(
      "ValsaNia.Spotify.Shared.Features.Spotify.Resources.icons8-spotify-96.png"
    )!;
    using var memory = new MemoryStream();
    stream.CopyTo( memory );
    // The whole PNG is buffered in memory and base64-encoded, because ImageData holds the image as
    // text.
    return new ImageData( Convert.ToBase64String( memory.ToArray() ) );
  }
}
