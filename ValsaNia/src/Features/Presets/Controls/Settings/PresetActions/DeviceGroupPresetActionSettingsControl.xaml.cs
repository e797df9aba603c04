using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>
/// Settings panel for DeviceGroupPresetAction with compatibility-aware peer discovery.
/// </summary>
public partial class DeviceGroupPresetActionSettingsControl : UserControl
{
    /// <summary>
    /// The view model comes from outside; this control only loads its XAML.
    /// </summary>
    public DeviceGroupPresetActionSettingsControl()
    {
        InitializeComponent();
    }
}
