/*
 * Utility that titles itself with a device host name and, when invoked, opens that host's web page
 * over plain HTTP.
 */
namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;

using System;
using System.Diagnostics;
using ValsaNia.Contracts.Features.AudioComponents;
using System.Windows.Media.Imaging;

public class OpenDeviceWebPageUtility(string hostname) : IAudioComponentUtility
{
    public BitmapImage Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia.BluOSPlugin;component/Features/BluOSSupport/Resources/internet.png"));
    public string Title => hostname ?? "";
    /// <summary>
    /// Shell execution hands the URL to the default browser rather than running it as a program.
    /// </summary>
    public Action Invoke => (() => { Process.Start(new ProcessStartInfo { FileName = "http://" + hostname, UseShellExecute = true }); });
}
