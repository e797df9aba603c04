using System.Windows.Controls;
using System.Windows.Media;
using ValsaNia.Features.Settings;

namespace ValsaNia.Features.Settings.Services;

/// <summary>
/// The settings pane's tabs, which the program's features and the plug-ins add and remove (SettingsTabRegistry).
/// </summary>
public interface ISettingsTabRegistry
{
    void RegisterTab(ImageSource iconSource, string displayName, string key, int weight, UserControl control, IconColorType iconColorType = IconColorType.White);

    void UnregisterTab(string key);
}
