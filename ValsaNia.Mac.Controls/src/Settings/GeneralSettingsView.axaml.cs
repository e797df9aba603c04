/*
 * Avalonia user control whose content comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.Settings;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        // Loads the AXAML layout; named controls exist only after this runs.
        InitializeComponent();
    }
}
