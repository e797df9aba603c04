/*
 * Registers a boolean attached property, true by default, that any Control can carry and that
 * child controls inherit unless they set it themselves.
 */
using Avalonia;
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public sealed class ControlCardInteraction : AvaloniaObject
{
    /// <summary>
    /// The trailing true marks the property as inherited; the true before it is the default value.
    /// </summary>
    public static readonly AttachedProperty<bool> DeviceControlsEnabledProperty =
        AvaloniaProperty.RegisterAttached<ControlCardInteraction, Control, bool>(
            "DeviceControlsEnabled", true, true);

    public static bool GetDeviceControlsEnabled(Control control) => control.GetValue(DeviceControlsEnabledProperty);
    public static void SetDeviceControlsEnabled(Control control, bool value) => control.SetValue(DeviceControlsEnabledProperty, value);

}
