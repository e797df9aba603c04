/*
 * Avalonia user control whose constructor loads its layout from the paired markup file.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.Settings;

public partial class PresetsSettingsView : UserControl
{
    public PresetsSettingsView()
    {
        InitializeComponent();
    }
}
