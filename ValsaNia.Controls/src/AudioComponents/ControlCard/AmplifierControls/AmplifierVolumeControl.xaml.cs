/*
 * Code-behind for the volume control; the constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AmplifierControls;

public partial class AmplifierVolumeControl : UserControl
{
    public AmplifierVolumeControl()
    {
        InitializeComponent();
    }
}
