/*
 * Wraps an audio component registration as a favourite-device list entry. Display strings are
 * computed once in the constructor. The product image, its base64 form and background brush stay
 * null until set from outside.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

public class DeviceListItem
{
    public AudioComponentRegistration AudioComponent { get; }
    public string DisplayName { get; }
    public string BrandAndModel { get; }
    public BitmapImage? ProductImage { get; set; }
    public string? ProductImageBase64 { get; set; }
    public SolidColorBrush? ProductImageBackgroundBrush { get; set; }

    public DeviceListItem(AudioComponentRegistration audioComponent)
    {
        AudioComponent = audioComponent;
        // For example, display name "Den" on host "amp-1" gives "Den (amp-1)".
        DisplayName = audioComponent.DisplayName + " (" + audioComponent.HostName + ")";
        BrandAndModel = BrandAndModelPrinter.Print(audioComponent.BrandName, audioComponent.ModelName);
    }
}
