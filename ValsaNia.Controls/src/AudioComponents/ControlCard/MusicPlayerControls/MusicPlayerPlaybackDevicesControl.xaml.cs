/*
 * Code-behind for the playback-device picker view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls
{
    public partial class MusicPlayerPlaybackDevicesControl : UserControl
    {
        public MusicPlayerPlaybackDevicesControl()
        {
            InitializeComponent();
        }
    }
}
