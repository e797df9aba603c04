/*
 * Avalonia user control that only loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

public partial class MultiComponentAmplifierPowerControl : UserControl
{
	public MultiComponentAmplifierPowerControl()
	{
		// Builds the XAML-defined visual tree; without it the control renders empty.
		InitializeComponent();
	}
}
