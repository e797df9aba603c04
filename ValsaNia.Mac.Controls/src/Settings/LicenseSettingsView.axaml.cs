using Avalonia.Controls;
using ValsaNia.Presentation.Settings;

namespace ValsaNia.Mac.Controls.Settings;

/// <summary>
/// Settings view for licence management.
/// Hosts the platform-owned <see cref="LicenseEntryView"/> user control, which renders the generic
/// licence operations surface.
/// </summary>
public partial class LicenseSettingsView : UserControl
{
    /// <summary>
    /// Initialises a new instance of the <see cref="LicenseSettingsView"/> class.
    /// </summary>
    public LicenseSettingsView() => InitializeComponent();
}
