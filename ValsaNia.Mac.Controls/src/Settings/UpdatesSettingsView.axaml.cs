/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.Settings;

public partial class UpdatesSettingsView : UserControl
{
    public UpdatesSettingsView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
