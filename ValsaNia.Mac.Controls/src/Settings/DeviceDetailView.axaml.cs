/*
 * Avalonia user control that loads its own XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValsaNia.Mac.Controls.Settings;

public class DeviceDetailView : UserControl
{
    public DeviceDetailView() => InitializeComponent();

    /// <summary>
    /// Passing false skips loading the markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
