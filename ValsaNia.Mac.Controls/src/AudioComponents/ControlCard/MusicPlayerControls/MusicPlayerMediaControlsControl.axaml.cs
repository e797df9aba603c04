/*
 * Avalonia code-behind whose only work is loading the control's markup when constructed.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;

/// <summary>Previous / Play-Pause / Stop / Next transport row.</summary>
public partial class MusicPlayerMediaControlsControl : UserControl
{
    public MusicPlayerMediaControlsControl()
    {
        // Builds the child controls from the paired XAML markup.
        InitializeComponent();
    }
}
