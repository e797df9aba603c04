/*
 * Builds the display text for one device slot from a live component, its registry entry, or both.
 * The component's brand and model are preferred, and the registration's display name wins for
 * Name. Only the connection status can change after construction, and updating it also raises a
 * change for the derived connection text.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls;
using System.Windows.Media.Imaging;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed class ComparisonDeviceViewModel : BaseViewModel
{
    private AudioComponentStatus _status;

    public ComparisonDeviceViewModel(
        string role,
        IAudioComponent? component,
        AudioComponentRegistration? registration)
    {
        Role = role;
        Component = component;
        var brand = component?.Brand ?? registration?.BrandName;
        var model = component?.Model ?? registration?.ModelName;
        // Trim removes the stray space when brand or model is null; with both null the result is
        // empty, which selects the fallback name below.
        var fullModel = $"{brand} {model}".Trim();
        Name = registration?.DisplayName ?? (fullModel.Length == 0 ? "No device selected" : fullModel);
        // Model is left empty when it would only repeat Name. For example, brand "A" and model "B"
        // with no display name give Name "A B" and Model "", so HasModel is false.
        Model = fullModel == Name ? "" : fullModel;
        Address = (component as INetworkedAudioComponent)?.Hostname
            ?? registration?.HostName ?? "";
        ProductImage = registration?.Icon;
        _status = component?.Status ?? AudioComponentStatus.Unknown;
    }

    public string Role { get; }
    public IAudioComponent? Component { get; }
    public string Name { get; }
    public string Model { get; }
    public string Address { get; }
    public BitmapImage? ProductImage { get; }
    public bool HasProductImage => ProductImage is not null;
    public bool HasNoProductImage => !HasProductImage;
    public bool HasSelection => Component is not null;
    public bool HasModel => Model.Length > 0;
    public bool HasAddress => Address.Length > 0;

    public AudioComponentStatus Status
    {
        get => _status;
        private set
        {
            // ConnectionText depends on Status, so it is re-raised only when the value actually
            // changed.
            if (SetField(ref _status, value))
            {
                OnPropertyChanged(nameof(ConnectionText));
            }
        }
    }

    /// <summary>
    /// Without a component the text ignores Status; Unknown and every state other than Connecting
    /// and Connected read as not connected.
    /// </summary>
    public string ConnectionText => Component is null ? "No device selected" : Status switch
    {
        AudioComponentStatus.Connecting => "Connecting…",
        AudioComponentStatus.Connected => "Connected",
        _ => "Not connected"
    };

    public void UpdateStatus(AudioComponentStatus status) => Status = status;
}
