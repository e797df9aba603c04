/*
 * Code-behind for a user control that only loads its markup-defined layout through
 * InitializeComponent and adds no logic.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public partial class MusicPlayerMediaControlsControl : UserControl
{
    public MusicPlayerMediaControlsControl()
    {
        InitializeComponent();
    }
}
