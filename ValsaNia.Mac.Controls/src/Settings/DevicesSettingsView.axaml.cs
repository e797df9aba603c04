/*
 * Avalonia user control whose constructor loads and builds its XAML-declared visual tree.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ValsaNia.Mac.Controls.Navigation;

namespace ValsaNia.Mac.Controls.Settings;

public partial class DevicesSettingsView : UserControl
{
    public DevicesSettingsView()
    {
        InitializeComponent();
    }
}
