/*
 * Avalonia user control whose constructor builds its content from the paired markup.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.MusicPlayerControls;

public partial class MultiComponentPlaybackControl : UserControl
{
    public MultiComponentPlaybackControl()
    {
        // Without this call the control's markup is never loaded.
        InitializeComponent();
    }
}
