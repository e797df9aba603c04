using System.Windows.Controls;

namespace ValsaNia.TidalPlugin.Features.Tidal.Controls.ControlCards
{
    /// <summary>
    /// A decorative card shown in the control panel while waiting for a Tidal session.
    /// Shows both icons with a connection between them and glowing effects to indicate
    /// activity. The animation lives entirely in the XAML.
    /// </summary>
    public partial class TidalLinkingCard : UserControl
    {
        /// <summary>
        /// Created with no view model, because its card entry returns a null control. The animation
        /// needs none.
        /// </summary>
        public TidalLinkingCard()
        {
            InitializeComponent();
        }
    }
}
