/*
 * Code-behind for an Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

public partial class SoundControls : UserControl
{
    public SoundControls()
    {
        InitializeComponent();
    }
}
