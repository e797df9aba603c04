/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
namespace ValsaNia.Mac.Controls.Settings;

using Avalonia.Controls;

public partial class AddDeviceView : UserControl
{
	public AddDeviceView()
	{
		// Without this call the control's XAML content never appears.
		this.InitializeComponent();
	}
}
