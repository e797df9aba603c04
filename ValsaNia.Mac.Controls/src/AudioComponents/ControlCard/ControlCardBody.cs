/*
 * A stack panel whose IsEnabled follows its own ControlCardInteraction.DeviceControlsEnabled
 * value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public sealed class ControlCardBody : StackPanel
{
    public ControlCardBody()
    {
        Bind(
            IsEnabledProperty,
            this.GetObservable(ControlCardInteraction.DeviceControlsEnabledProperty));
    }
}
