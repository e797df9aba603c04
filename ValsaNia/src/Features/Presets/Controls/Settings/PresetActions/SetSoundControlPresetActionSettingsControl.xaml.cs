/*
 * WPF user control whose construction only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions
{
    public partial class SetSoundControlPresetActionSettingsControl : UserControl
    {
        public SetSoundControlPresetActionSettingsControl()
        {
            // Builds the XAML element tree; named elements stay null before this runs.
            InitializeComponent();
        }
    }
}
