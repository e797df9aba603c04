using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>Interaction logic; no code needed beyond initialisation.</summary>
public partial class TimedPresetActionSettingsControl : UserControl
{
    /// <summary>Creates the control.</summary>
    public TimedPresetActionSettingsControl()
    {
        // Bindings resolve against the DataContext, which is set from outside, normally to a
        // TimedPresetActionSettingsViewModel.
        InitializeComponent();
    }
}
