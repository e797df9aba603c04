/*
 * Holds the display data for one changed device, copied once from the change record, plus a
 * connection status that is the only value able to change after construction. Updates go through
 * UpdateStatus, and the status setter also announces StatusText because that text is computed from
 * the status.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.ConnectionManagement.Services;
using ValsaNia.Presentation;

namespace ValsaNia.Features.ConnectionManagement.Controls;

public sealed class DeviceIpAddressChangedItem : BaseViewModel
{
    private AudioComponentStatus _connectionStatus;

    public DeviceIpAddressChangedItem(DeviceIpAddressChange change, AudioComponentStatus connectionStatus)
    {
        Id = change.Device.Id;
        DisplayName = change.Device.DisplayName;
        BrandAndModel = BrandAndModelPrinter.Print(change.Device.Brand, change.Device.ProductName);
        ProductImageData = change.Device.ProductImageData;
        OldIpAddress = change.OldIpAddress;
        NewIpAddress = change.NewIpAddress;
        ConnectionRestarted = change.ConnectionRestarted;
        _connectionStatus = connectionStatus;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string BrandAndModel { get; }
    public string? ProductImageData { get; }
    public string OldIpAddress { get; }
    public string NewIpAddress { get; }
    public bool ConnectionRestarted { get; }

    public AudioComponentStatus ConnectionStatus
    {
        get => _connectionStatus;
        private set
        {
            // SetField returns false when the status is unchanged, so repeating the same status
            // raises no notifications at all.
            if (SetField(ref _connectionStatus, value))
                OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Any status other than Connecting or Connected, including NotConnected, reads as "Not
    /// connected".
    /// </summary>
    public string StatusText => ConnectionStatus switch
    {
        AudioComponentStatus.Connecting => "Connecting...",
        AudioComponentStatus.Connected => "Connected",
        _ => "Not connected"
    };

    public void UpdateStatus(AudioComponentStatus status)
    {
        ConnectionStatus = status;
    }
}
