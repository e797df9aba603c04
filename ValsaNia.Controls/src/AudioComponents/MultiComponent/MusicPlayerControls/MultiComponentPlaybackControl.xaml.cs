using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.MusicPlayerControls;

/// <summary>
/// The multi-component panel's playback row: each player's status and previous/play/pause/stop/next for all of them.
/// </summary>
public partial class MultiComponentPlaybackControl : UserControl
{
    public MultiComponentPlaybackControl()
    {
        InitializeComponent();
    }
}
