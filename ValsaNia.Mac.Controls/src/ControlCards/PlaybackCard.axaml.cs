/*
 * Code-behind for a user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.ControlCards;

public partial class PlaybackCard : UserControl
{
    public PlaybackCard()
    {
        // Loads the markup so its child controls exist before use.
        InitializeComponent();
    }
}
