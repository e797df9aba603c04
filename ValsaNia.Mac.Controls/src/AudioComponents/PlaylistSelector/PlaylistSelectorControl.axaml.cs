/*
 * Code-behind that only loads the playlist selector's XAML layout.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents.PlaylistSelector;

public partial class PlaylistSelectorControl : UserControl
{
  public PlaylistSelectorControl()
  {
    InitializeComponent();
  }
}
