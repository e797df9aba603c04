using Avalonia.Controls;

namespace ValsaNia.DiracPlugin.Avalonia;

/// <summary>
/// Editor UI for the <c>SelectDiracPreset</c> action plugin.
/// </summary>
public partial class SelectDiracPresetSettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SelectDiracPresetSettingsView" /> class.
    /// </summary>
    public SelectDiracPresetSettingsView()
    {
        // InitializeComponent loads the XAML; its ReflectionBindings resolve by name against
        // whatever DataContext the host assigns, so Presets and SelectedPreset must exist there.
        InitializeComponent();
    }
}
