/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public partial class MusicPlayerNowPlayingControl : UserControl
{
    public MusicPlayerNowPlayingControl()
    {
        // Builds the child controls declared in the paired markup.
        InitializeComponent();
    }
}
