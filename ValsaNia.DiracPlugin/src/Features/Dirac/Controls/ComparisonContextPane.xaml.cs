/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls
{
    public partial class ComparisonContextPane : UserControl
    {
        public ComparisonContextPane()
        {
            InitializeComponent();
        }
    }
}
