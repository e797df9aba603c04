/*
 * Code-behind for a user control; the constructor only loads its layout.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

public partial class AmplifierInputSourceControl : UserControl
{
    public AmplifierInputSourceControl()
    {
        InitializeComponent();
    }
}
