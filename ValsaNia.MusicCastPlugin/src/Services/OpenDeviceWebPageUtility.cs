/*
 * Supplies an audio component action that opens the device's web page in the default browser,
 * using an http URL built from the stored hostname.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;

public class OpenDeviceWebPageUtility : IAudioComponentUtility
{
    private readonly string hostname;

    public OpenDeviceWebPageUtility(string hostname)
    {
        this.hostname = hostname;
    }

    public BitmapImage Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia.MusicCastPlugin;component/Features/MusicCastSupport/Resources/internet.png"));

    public string Title => hostname ?? "";

    public Action Invoke => () =>
    {
        // UseShellExecute makes the shell open the URL in the registered browser, instead of
        // trying to start it as an executable file.
        var psi = new ProcessStartInfo
        {
            FileName = "http://" + hostname,
            UseShellExecute = true
        };

        Process.Start(psi);
    };
}
