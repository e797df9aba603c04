/*
 * Adds a menu utility that opens a host's web page in the default browser, shown with a fixed
 * internet icon and titled with the hostname.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

public class OpenDeviceWebPageUtility : IAudioComponentUtility, IAudioComponentUtility<ImageSource>
{
    private string hostname;

    public OpenDeviceWebPageUtility(string hostname)
    {
        this.hostname = hostname;
    }

    public ImageSource Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia.SpotifyPlugin;component/Features/Spotify/Resources/internet.png"));

    public string Title => hostname ?? "";

    public Action Invoke => () =>
    {
        // Shell execution lets the operating system hand the http URL to whichever browser is
        // registered.
        Process.Start(new ProcessStartInfo()
        {
            FileName = "http://" + hostname,
            UseShellExecute = true
        });
    };
    
}
