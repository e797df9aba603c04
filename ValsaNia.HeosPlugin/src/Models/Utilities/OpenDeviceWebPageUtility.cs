using ValsaNia.Contracts.Features.AudioComponents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Models.Utilities;

public class OpenDeviceWebPageUtility(string hostname) : IAudioComponentUtility, IAudioComponentUtility<ImageSource>
{
    public ImageSource Icon
    {
        // Each read builds a new BitmapImage from the packaged resource.
        get { return new BitmapImage(new Uri("pack://application:,,,/ValsaNia.HeosPlugin;component/Features/HeosSupport/Resources/internet.png")); }
    }

    public string Title
    {
        // A null host name yields an empty title.
        get { return hostname ?? ""; }
    }

    public Action Invoke
    {
        get
        {
            return () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "http://" + hostname, UseShellExecute = true });
        }
    }
}
