using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Controls;
using ValsaNia.Utilities;
using ICommand = System.Windows.Input.ICommand;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

/// <summary>
/// The device settings handed to the favourite-device settings cards: the saved (favourite) devices, kept
/// current through FavoriteDevicesChanged, and removing one of them.
/// </summary>
internal sealed class DeviceSettingsViewModel : BaseViewModel
{
    private readonly IFavoriteDevicesService _favorites;

    public DeviceSettingsViewModel(IFavoriteDevicesService favorites)
    {
        _favorites = favorites;
        RemoveDeviceCommand = new RelayCommand(p => _ = p is FavoriteDevice device ? favorites.RemoveFavoriteDevice(device.Id) : Task.CompletedTask);
        favorites.FavoriteDevicesChanged += (_, _) => Refresh();
        Refresh();
    }

    public ObservableCollection<FavoriteDevice> Devices { get; } = [];

    public ICommand RemoveDeviceCommand { get; }

    private void Refresh()
    {
        Devices.Clear();
        foreach (var device in _favorites.GetFavoriteDevices())
            Devices.Add(device);
    }
}
