using Avalonia.Controls;

namespace ValsaNia.DiracPlugin.Avalonia;

/// <summary>
/// Editor UI for the <c>SetDiracEnabled</c> action plugin.
/// </summary>
public partial class SetDiracEnabledSettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SetDiracEnabledSettingsView" /> class.
    /// </summary>
    public SetDiracEnabledSettingsView()
    {
        // InitializeComponent loads the XAML, whose checkbox writes IsEnabled back two-way; an
        // unchecked box means the action turns correction off.
        InitializeComponent();
    }
}
