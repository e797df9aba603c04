using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.AllComponentTypesControls;

/// <summary>
/// The multi-component panel's preset row: a preset the selected components share, applied to all of them.
/// </summary>
public partial class MultiComponentPresetControl : UserControl
{
    public MultiComponentPresetControl()
    {
        InitializeComponent();
    }
}
