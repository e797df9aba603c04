using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>
/// Settings control for the start playlist preset action.
/// </summary>
public partial class StartPlaylistPresetActionSettingsControl
{
    public StartPlaylistPresetActionSettingsControl()
    {
        // InitializeComponent loads the control's XAML markup, so it must run before the control
        // is used.
        InitializeComponent();
    }
}
