/*
 * Builds the display data for one device slot from a live component, a registry entry, or both,
 * and keeps its connection status observable. Brand, model and status come from the component
 * first and fall back to the registration. The registration's display name, when present, wins for
 * Name. Later status changes arrive through UpdateStatus.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public sealed class ComparisonDeviceViewModel : DiracViewModel
{
    private AudioComponentStatus _status;

    public ComparisonDeviceViewModel(
        string role,
        IAudioComponent? component,
        AudioComponentRegistration? registration)
    {
        Role = role;
        Component = component;
        string brand = component?.Brand ?? registration?.BrandName ?? "";
        string model = component?.Model ?? registration?.ModelName ?? "";
        string identity = (brand + " " + model).Trim();
        // With no display name, Name falls back to the trimmed brand and model, or to "No device
        // selected" when both are empty.
        Name = registration?.DisplayName ?? (identity.Length == 0 ? "No device selected" : identity);
        // Model is blanked when it would just repeat Name. For example, brand "A" and model "B"
        // with no display name give Name "A B" and Model "".
        Model = identity == Name ? "" : identity;
        // Only components implementing INetworkedAudioComponent supply a hostname; otherwise the
        // registration's host name is used.
        Address = (component as INetworkedAudioComponent)?.Hostname ?? registration?.HostName ?? "";
        ProductImage = registration?.Icon;
        _status = component?.Status ?? AudioComponentStatus.NotConnected;
    }

    public string Role { get; }

    public IAudioComponent? Component { get; }

    public string Name { get; }

    public string Model { get; }

    public string Address { get; }

    public ImageData? ProductImage { get; }

    public bool HasProductImage => ProductImage is not null;

    public bool HasNoProductImage => ProductImage is null;

    public bool HasSelection => Component is not null;

    public bool HasModel => Model.Length > 0;

    public bool HasAddress => Address.Length > 0;

    public AudioComponentStatus Status
    {
        get => _status;
        private set
        {
            // ConnectionText is derived from Status, so it is announced only when SetField reports
            // a real change.
            if (SetField(ref _status, value))
                OnPropertyChanged(nameof(ConnectionText));
        }
    }

    /// <summary>
    /// The empty case depends on Component, not Status. A view model built from a registration
    /// alone keeps showing "No device selected" even after UpdateStatus.
    /// </summary>
    public string ConnectionText => Component is null
        ? "No device selected"
        : Status switch
        {
            AudioComponentStatus.Connecting => "Connecting…",
            AudioComponentStatus.Connected => "Connected",
            _ => "Not connected"
        };

    public void UpdateStatus(AudioComponentStatus status) => Status = status;
}
