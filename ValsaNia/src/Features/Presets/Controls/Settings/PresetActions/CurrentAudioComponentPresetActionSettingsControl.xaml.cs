/*
 * Code-behind for a WPF user control; its constructor only loads the control's XAML-defined
 * content through InitializeComponent.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

public partial class CurrentAudioComponentPresetActionSettingsControl : UserControl
{
    public CurrentAudioComponentPresetActionSettingsControl()
    {
        InitializeComponent();
    }
}
