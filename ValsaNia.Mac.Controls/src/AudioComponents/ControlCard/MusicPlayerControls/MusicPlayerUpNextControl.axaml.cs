/*
 * Avalonia user control code-behind whose constructor loads the layout declared in its XAML.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;
public partial class MusicPlayerUpNextControl : UserControl
{
	
	public MusicPlayerUpNextControl()
	{
		InitializeComponent();
	}
}
