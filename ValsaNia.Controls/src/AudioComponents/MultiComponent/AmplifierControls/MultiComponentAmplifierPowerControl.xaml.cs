using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;

/// <summary>
/// The multi-component panel's power row: each amplifier's power state and switching all of them on or to standby.
/// </summary>
public partial class MultiComponentAmplifierPowerControl : UserControl
{
    public MultiComponentAmplifierPowerControl()
    {
        InitializeComponent();
    }
}
