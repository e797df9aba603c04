/*
 * Code-behind for a WPF user control that only loads its XAML markup when constructed.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using ValsaNia.Controls.General;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

public partial class SoundControls : UserControl
{
	public SoundControls() => InitializeComponent();
}
