/*
 * Wraps a manual address as an audio component utility whose action passes that address to the
 * operating system shell, which opens it with whatever program is registered for it.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using System;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

/// <summary>
/// A utility that opens the manual of an audio component.
/// </summary>
class OpenManualAudioComponentUtility : IAudioComponentUtility, IAudioComponentUtility<System.Windows.Media.ImageSource>
{
    private readonly string manualUrl;

    public OpenManualAudioComponentUtility(string manualUrl)
    {
        this.manualUrl = manualUrl;
    }

    /// <summary>
    /// Each read builds a new BitmapImage from the packed application resource; the explicit
    /// ImageSource property below returns the same kind of object.
    /// </summary>
    public BitmapImage Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia;component/Features/ProductInformationCatalog/Resources/HelpTableOfContents.png"));

    System.Windows.Media.ImageSource IAudioComponentUtility<System.Windows.Media.ImageSource>.Icon => Icon;

    public string Title => "Open Manual";

    public Action Invoke => () =>
    {
        Process.Start(new ProcessStartInfo { FileName = manualUrl, UseShellExecute = true });
    };
}
