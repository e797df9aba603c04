/*
 * Adds a utility that launches the Spotify desktop client, shown with a colour icon and a fixed
 * title.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.Settings;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

public class OpenSpotifyProgramUtility : IAudioComponentUtility, IAudioComponentUtility<ImageSource>
{
    public OpenSpotifyProgramUtility()
    {
    }

    public ImageSource Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia.SpotifyPlugin;component/Features/Spotify/Resources/icons8-spotify-96.png"));

    public string Title => "Open Spotify";

    public IconColorType IconColorType => IconColorType.Color;

    public Action Invoke => () =>
    {
        string spotifyExePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Spotify",
            "Spotify.exe");

        // The per-user ApplicationData install location is checked first; if Spotify.exe is not
        // there, the spotify: URI scheme is started through the shell, which passes it to whatever
        // application has registered that scheme.
        if (File.Exists(spotifyExePath))
        {
            Process.Start(new ProcessStartInfo(spotifyExePath) { UseShellExecute = true });
        }
        else
        {
            Process.Start(new ProcessStartInfo("spotify:") { UseShellExecute = true });
        }
    };
    
}
