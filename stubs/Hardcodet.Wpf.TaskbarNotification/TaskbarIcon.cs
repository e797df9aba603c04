// Replacement for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (the library is not served): H.NotifyIcon.Wpf's
// TaskbarIcon (a fork of Hardcodet's) does the work: ToolTipText, IconSource, TrayLeftMouseDown, ContextMenu, Dispose.
namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // Hardcodet shows an icon created in code at once; H.NotifyIcon creates it only on ForceCreate
        // (or when the icon is placed in a window's visual tree).
        ForceCreate(enablesEfficiencyMode: false);
    }
}
