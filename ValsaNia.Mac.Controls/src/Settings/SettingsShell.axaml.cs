/*
 * Settings view whose first layout column switches width as the control resizes.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.Settings;

public partial class SettingsShell : UserControl
{
    public SettingsShell()
    {
        InitializeComponent();
        // Widths under 750 give 150, so a 700-wide control gets 150 and 800 gets 210.
        SizeChanged += (_, _) =>
            Layout.ColumnDefinitions[0].Width = new GridLength(Bounds.Width < 750 ? 150 : 210);
    }
}
