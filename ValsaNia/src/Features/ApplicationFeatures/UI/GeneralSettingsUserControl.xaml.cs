/*
 * Code-behind for the general settings panel; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.ApplicationFeatures.UI
{
	public partial class GeneralSettingsUserControl : UserControl
	{
		public GeneralSettingsUserControl()
		{
			InitializeComponent();
		}
	}
}
