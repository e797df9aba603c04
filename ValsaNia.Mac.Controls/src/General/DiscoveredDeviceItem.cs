/*
 * A list-row view model built from one discovered audio component registration. The constructor
 * copies its display values into read-only properties. IsFavorite, IsSelected and
 * IsSelectionBlocked raise change notifications through SetField. CanSelect is derived from
 * IsFavorite.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Mac.Controls.General;

public class DiscoveredDeviceItem : BaseViewModel
{
    private bool _isFavorite;
    private bool _isSelected;
    private bool _isSelectionBlocked;

    public AudioComponentRegistration AudioComponentRegistration { get; }
    
    public string DisplayName { get; }
    
    public string BrandAndModel { get; }
    
    public string Hostname { get; }
    
    public string DeviceId { get; }
    
    /// <summary>
    /// The image properties are plain auto-properties and raise no change notification, so set them
    /// before the item is shown.
    /// </summary>
    public Bitmap? ProductImage { get; set; }
    
    public string? ProductImageBase64 { get; set; }
    
    public SolidColorBrush? ProductImageBackgroundBrush { get; set; }
    
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            // CanSelect is computed from IsFavorite, so it is announced only when SetField reports
            // a real change; without this, bound views would keep a stale CanSelect.
            if (SetField(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(CanSelect));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
    
    /// <summary>
    /// A favorite cannot be selected: IsFavorite true gives CanSelect false.
    /// </summary>
    public bool CanSelect => !IsFavorite;
    
    public bool IsSelectionBlocked
    {
        get => _isSelectionBlocked;
        set => SetField(ref _isSelectionBlocked, value);
    }

    public DiscoveredDeviceItem(AudioComponentRegistration registration)
    {
        AudioComponentRegistration = registration;
        DisplayName = registration.DisplayName;
        BrandAndModel = BrandAndModelPrinter.Print(registration.BrandName, registration.ModelName);
        // A missing host name becomes an empty string, so Hostname is never null.
        Hostname = registration.HostName ?? string.Empty;
        DeviceId = registration.Id;
    }
}
