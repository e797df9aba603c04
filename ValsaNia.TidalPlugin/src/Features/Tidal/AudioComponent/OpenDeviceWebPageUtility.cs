using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.Settings;
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent
{
    /// <summary>
    /// A component utility that displays the address of the device and offers a button to open the web page
    /// of the device.
    /// </summary>
    /// <param name="hostname">The hostname of the device.</param>
    public class OpenDeviceWebPageUtility(string hostname) : IAudioComponentUtility, IAudioComponentUtility<ImageSource>
    {
        /// <summary>
        /// An icon that represents the device.
        /// This is typically a small image, such as a logo of the device, or a symbolic
        /// representation.
        /// </summary>
        public ImageSource Icon =>
            new BitmapImage(
                new Uri("pack://application:,,,/ValsaNia.TidalPlugin;component/Features/Tidal/Resources/internet.png"));

        /// <summary>
        /// The hostname of the device.
        /// </summary>
        public string Title => hostname ?? "";

        /// <summary>
        /// Opens the device's web page in a web browser.
        /// </summary>
        public Action Invoke => () =>
        {
            // Open the web page of the device in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = $"https://{hostname}",
                UseShellExecute = true
            });
        };
    }
}
