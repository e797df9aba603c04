/*
 * Code-behind for the up-next view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    public partial class MusicPlayerUpNextControl : UserControl
    {
        public MusicPlayerUpNextControl()
        {
            InitializeComponent();
        }
    }
}
