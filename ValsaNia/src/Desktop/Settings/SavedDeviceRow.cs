/*
 * Presents one saved favourite device as a bindable row. Device-derived text comes from the
 * FavoriteDevice it currently holds, while the connection flags and label come from a separately
 * tracked status. The three commands pass the row's id to callbacks supplied by the owner. Refresh
 * swaps the device and SetStatus swaps the status, and each raises change notifications for the
 * properties it affects.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Presentation;
using ValsaNia.Presentation.Settings;
using System;
using System.Windows.Input;

namespace ValsaNia.Desktop.Settings;

internal sealed class SavedDeviceRow(FavoriteDevice device, Action<string> edit, Action<string> remove, Action<string> connect) : ObservableModel
{
    private FavoriteDevice device = device;
    private AudioComponentStatus status;
    private bool newlyAdded;

    public bool IsNewlyAdded
    {
        get => newlyAdded;
        set => Set(ref newlyAdded, value);
    }

    public string Id => device.Id;

    public string Name => device.DisplayName;

    public string Description => device.Brand + " - " + device.HostName;

    public string ImageData => device.ProductImageData;

    public string StatusText => DeviceSettingsPresentation.ConnectionLabel(status);

    public bool Connected => status == AudioComponentStatus.Connected;

    public bool Connecting => status == AudioComponentStatus.Connecting;

    public bool HasStatus => status != AudioComponentStatus.NotConnected;

    /// <summary>
    /// Each command is created on first read and then cached. The lambda reads Id when it runs, so
    /// after Refresh it passes the new device's id.
    /// </summary>
    public ICommand Edit => field ??= new ActionCommand(() => edit(Id));

    public ICommand Remove => field ??= new ActionCommand(() => remove(Id));

    public ICommand Connect => field ??= new ActionCommand(() => connect(Id));

    public void Refresh(FavoriteDevice current)
    {
        device = current;
        Changed(null);
    }

    public void SetStatus(AudioComponentStatus current)
    {
        if (current == status)
        {
            return;
        }

        status = current;
        Changed(nameof(StatusText));
        Changed(nameof(Connected));
        Changed(nameof(Connecting));
        Changed(nameof(HasStatus));
    }
}
