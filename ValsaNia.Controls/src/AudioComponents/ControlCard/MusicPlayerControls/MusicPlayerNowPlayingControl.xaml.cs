/*
 * Code-behind for the now-playing card view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    public partial class MusicPlayerNowPlayingControl : UserControl
    {
        public MusicPlayerNowPlayingControl()
        {
            InitializeComponent();
        }
    }
}
