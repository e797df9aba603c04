/*
 * Code-behind whose constructor only loads the control's XAML-defined layout through
 * InitializeComponent; no other logic is declared here.
 */
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions
{
    public partial class SelectPresetPresetActionSettingsControl
    {
        public SelectPresetPresetActionSettingsControl()
        {
            InitializeComponent();
        }
    }
}
