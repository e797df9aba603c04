/*
 * Avalonia user control with no logic of its own; the constructor only builds its markup-defined
 * layout.
 */
using Avalonia.Controls;
using ValsaNia.Mac.Controls.ValueConverters;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

public partial class MultiComponentAmplifierVolumeControl : UserControl
{
    /// <summary>
    /// InitializeComponent must run here, or the control shows no content.
    /// </summary>
    public MultiComponentAmplifierVolumeControl() => 
        this.InitializeComponent();
}
