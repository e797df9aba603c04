/*
 * Describes Spotify to the host as an audio component of the Program type, with the feature as its
 * owner, and marks it as both local software and an online music service.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using System;
using System.Windows.Media.Imaging;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

internal class SpotifyAudioComponentRegistration
    : AudioComponentRegistration
{
    public SpotifyAudioComponentRegistration(SpotifyFeature spotifyFeature)
        : base(
            SpotifyFeature.AudioComponentId,
            spotifyFeature,
            "Spotify",
            "Spotify Music Player",
            "Spotify",
            CreateIcon(),
            new []{ AudioComponentType.Program },
            "Spotify")
    {
        IsLocalSoftware = true;
        IsOnlineMusicService = true;
    }

    private static BitmapImage CreateIcon()
    {
        // Building the pack URI from the assembly's own name ties the icon lookup to whichever
        // assembly holds this type.
        var assemblyName = typeof(SpotifyAudioComponentRegistration).Assembly.GetName().Name;
        return new BitmapImage(new Uri($"pack://application:,,,/{assemblyName};component/Features/Spotify/Resources/icons8-spotify-96.png", UriKind.Absolute));
    }
}
