/*
 * Code-behind for the input-source control; it only loads its XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AmplifierControls;

public partial class AmplifierInputSourceControl : UserControl
{
    public AmplifierInputSourceControl()
    {
        InitializeComponent();
    }
}
