/*
 * WPF view for program shutdown trigger settings; its constructor only calls InitializeComponent
 * to load the XAML markup.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

public partial class ProgramShutdownPresetTriggerSettingsControl : UserControl
{
    public ProgramShutdownPresetTriggerSettingsControl()
    {
        InitializeComponent();
    }
}
