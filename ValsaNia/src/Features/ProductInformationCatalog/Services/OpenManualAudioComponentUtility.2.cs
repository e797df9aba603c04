/*
 * Wraps a manual address as an audio component utility with a fixed title and icon, and invoking
 * it opens that address.
 */
using System.Diagnostics;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.ProductInformationCatalog.Services;

class OpenManualAudioComponentUtility : IAudioComponentUtility
{
    readonly string manualUrl;

    public OpenManualAudioComponentUtility(string manualUrl)
    {
        this.manualUrl = manualUrl;
    }

    public BitmapImage Icon => new BitmapImage(new System.Uri("pack://application:,,,/ValsaNia;component/Features/ProductInformationCatalog/Resources/HelpTableOfContents.png"));
    public string Title => "Open Manual";
    public System.Action Invoke => () =>
    {
        // With UseShellExecute set, the operating system shell chooses the program that opens the
        // address, such as a browser for a web link.
        Process.Start(new ProcessStartInfo
        {
            FileName = manualUrl,
            UseShellExecute = true
        });
    };
}
