/*
 * Turns off tooltips across the whole app once Disable is called. Class handlers on every Control
 * switch the tooltip service off when the control loads, and cancel and close any tooltip that
 * still starts opening. The flag makes repeat calls do nothing.
 */
namespace ValsaNia.Mac.Controls.Behaviors;
using Avalonia.Controls;
using Avalonia.Interactivity;

public static class TooltipPolicy
{
    private static bool disabled;

    public static void Disable()
    {
        if (disabled)
        {
            return;
        }

        disabled = true;
        Control.LoadedEvent.AddClassHandler<Control>(
            static (control, _) => control.SetCurrentValue(ToolTip.ServiceEnabledProperty, false));
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(
            static (control, args) =>
            {
                args.Cancel = true;
                args.Handled = true;
                control.SetCurrentValue(ToolTip.ServiceEnabledProperty, false);
                control.SetCurrentValue(ToolTip.IsOpenProperty, false);
            },
            handledEventsToo: true);
    }
}
