/*
 * Code-behind for an Avalonia control whose contents come from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValsaNia.Mac.Controls.Settings;

public partial class HeosSettingsView : UserControl
{
    public HeosSettingsView()
    {
        InitializeComponent();
    }
}
