using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.Presets.Controls.Settings
{
    /// <summary>
    /// Represents a group of triggers by category or device
    /// </summary>
    internal class PresetTriggerGroup
    {
        /// <summary>
        /// Name and icon are fixed at construction. The device-only properties are init-only and
        /// stay null or false for category groups. Triggers starts empty and is filled by the
        /// caller.
        /// </summary>
        public PresetTriggerGroup(string groupName, string groupIcon)
        {
            GroupName = groupName;
            GroupIcon = groupIcon;
        }

        /// <summary>
        /// Device icon image (for device groups)
        /// </summary>
        public BitmapImage? DeviceIcon { get; init; }

        /// <summary>
        /// Status icon character (for device groups)
        /// </summary>
        public string? StatusIcon { get; init; }

        /// <summary>
        /// Status color brush (for device groups)
        /// </summary>
        public Brush? StatusBrush { get; init; }

        /// <summary>
        /// Status text (for device groups)
        /// </summary>
        public string? StatusText { get; init; }

        /// <summary>
        /// Whether this is a device group (vs category group)
        /// </summary>
        public bool IsDeviceGroup { get; init; }

        /// <summary>
        /// Audio component ID (for device groups)
        /// </summary>
        public string? AudioComponentId { get; init; }

        /// <summary>
        /// Name of the category or device
        /// </summary>
        public string GroupName { get; }

        /// <summary>
        /// Icon or symbol for the category or device
        /// </summary>
        public string GroupIcon { get; }

        /// <summary>
        /// Collection of triggers in this category or for this device
        /// </summary>
        public ObservableCollection<AvailablePresetTrigger> Triggers { get; } = new();
    }
}
