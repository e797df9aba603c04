/*
 * Avalonia user control that only builds its visual content in the constructor through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

public partial class AmplifierVolumeControl : UserControl
{
    public AmplifierVolumeControl()
    {
        InitializeComponent();
    }
}
