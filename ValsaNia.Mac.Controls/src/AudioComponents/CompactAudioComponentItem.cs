/*
 * Presents one audio component registration to bound views, along with a connection status that
 * callers push in through UpdateStatus. Callers can also swap the registration through
 * RefreshRegistration. The derived properties are computed on every read rather than stored, so
 * each setter raises change notifications for every property it affects.
 */
namespace ValsaNia.Mac.Controls.AudioComponents;

using ValsaNia.Contracts.Features.AudioComponents;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using General;

public class CompactAudioComponentItem : BaseViewModel
{
    private AudioComponentRegistration _registration;
    private AudioComponentStatus _status;

    public CompactAudioComponentItem(AudioComponentRegistration registration)
    {
        _registration = registration;
    }

    public AudioComponentRegistration Registration => _registration;
    public string Id => Registration.Id;
    public string DisplayName => Registration.DisplayName;
    /// <summary>
    /// Decoded from the registration's base64 data on every read, so a bound view sees a new icon
    /// only after the Icon notification that RefreshRegistration raises.
    /// </summary>
    public IImage? Icon => ImageUtilities.DecodeBase64(Registration.Icon?.Base64);

    public AudioComponentStatus ConnectionStatus => _status;

    /// <summary>
    /// The default status value shows no marker. Every other value shows one, including values that
    /// StatusText leaves blank.
    /// </summary>
    public string StatusIcon => _status == default ? string.Empty : "●";

    public string StatusText => _status switch
    {
        AudioComponentStatus.Connected => "Connected",
        AudioComponentStatus.Connecting => "Connecting...",
        _ => string.Empty
    };

    public IBrush StatusBrush
    {
        get
        {
            var resourceKey = _status switch
            {
                AudioComponentStatus.Connected => "SuccessBrush",
                AudioComponentStatus.Connecting => "ConnectingBrush",
                _ => "TextTertiaryBrush"
            };

            // Looked up for the app's current theme variant on each read. With no Application, a
            // missing key or a resource that is not a brush, gray is used instead.
            if (Application.Current?.TryFindResource(resourceKey, Application.Current.ActualThemeVariant, out var resource) == true &&
                resource is IBrush brush)
            {
                return brush;
            }

            return Brushes.Gray;
        }
    }

    public void RefreshRegistration(AudioComponentRegistration registration)
    {
        // Only a new instance with the same id is accepted. Id therefore never changes, which is
        // why it is not among the notified properties.
        if (registration.Id != Id || ReferenceEquals(registration, _registration))
        {
            return;
        }

        _registration = registration;
        OnPropertyChanged(nameof(Registration));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Icon));
    }

    public void UpdateStatus(AudioComponentStatus status)
    {
        _status = status;
        OnPropertyChanged(nameof(ConnectionStatus));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
    }
}
