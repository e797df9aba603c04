/*
 * Avalonia user control code-behind whose constructor only loads the layout defined in its markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

public partial class MultiComponentInputSelectionControl : UserControl
{
    public MultiComponentInputSelectionControl()
    {
        // Without this call the markup is never loaded and the control shows nothing.
        InitializeComponent();
    }
}
