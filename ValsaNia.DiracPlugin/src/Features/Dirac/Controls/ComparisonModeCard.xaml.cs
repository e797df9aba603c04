/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls
{
    public partial class ComparisonModeCard : UserControl
    {
        public ComparisonModeCard()
        {
            InitializeComponent();
        }
    }
}
