using System.Windows.Media;

namespace ValsaNia.Controls
{
    /// <summary>
    /// Interface for items that can be displayed in a device selector combo box.
    /// </summary>
    public interface IDeviceSelectorItem
    {
        /// <summary>
        /// Gets a unique identifier for this device.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the display name (primary text) shown in the device selector.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets the secondary text (e.g., IP address) shown below the display name.
        /// </summary>
        string SecondaryText { get; }

        /// <summary>
        /// Gets a short label for the device's provider/ecosystem (e.g., "BluOS", "MusicCast", "HEOS").
        /// Displayed in the status icon overlay when no explicit status icon is set.
        /// </summary>
        string EcosystemLabel { get; }

        /// <summary>
        /// Gets the image source for the device thumbnail/icon.
        /// Can be null if no custom image is available.
        /// </summary>
        ImageSource? ImageSource { get; }

        /// <summary>
        /// Gets the background brush for the image container when <see cref="ImageSource"/> is null.
        /// </summary>
        Brush ImageBackgroundBrush { get; }

        /// <summary>
        /// Gets the emoji/text icon to use when no custom <see cref="ImageSource"/> is available.
        /// </summary>
        string FallbackIcon { get; }

        /// <summary>
        /// Gets or sets whether this device is the currently targeted (selected) device.
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// Gets the status indicator icon (Segoe MDL2 glyph, e.g. checkmark or info icon).
        /// Empty string if no status should be shown.
        /// </summary>
        string StatusIcon { get; }

        /// <summary>
        /// Gets the brush used to color the status indicator icon.
        /// </summary>
        Brush StatusBrush { get; }

        /// <summary>
        /// Gets the tooltip text for the status indicator.
        /// Empty string if no tooltip should be shown.
        /// </summary>
        string StatusText { get; }
    }
}
