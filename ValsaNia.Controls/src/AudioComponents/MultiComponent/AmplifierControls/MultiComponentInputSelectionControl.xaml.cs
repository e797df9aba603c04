/*
 * Code-behind that only loads the XAML layout of the input selection control.
 */
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;

public partial class MultiComponentInputSelectionControl : UserControl
{
    public MultiComponentInputSelectionControl()
    {
        InitializeComponent();
    }
}
