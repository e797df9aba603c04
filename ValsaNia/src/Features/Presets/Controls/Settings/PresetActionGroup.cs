/*
 * Holds one heading of available preset actions with its icon and, for device groups, the device
 * image, status values and component Id. Only the Actions collection changes after construction.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.Presets.Controls.Settings;

internal class PresetActionGroup(string groupName, string groupIcon)
{
    public ObservableCollection<AvailablePresetAction> Actions { get; } = [];

    public string GroupName { get; } = groupName;

    public string GroupIcon { get; } = groupIcon;

    public BitmapImage? DeviceIcon { get; init; }

    public string? StatusIcon { get; init; }

    public Brush? StatusBrush { get; init; }

    public string? StatusText { get; init; }

    public bool IsDeviceGroup { get; init; }

    public string? AudioComponentId { get; init; }
}
