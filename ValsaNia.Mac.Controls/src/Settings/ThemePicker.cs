using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace ValsaNia.Mac.Controls.Settings;

/// <summary>
/// Picks the theme by index in the order of GeneralSettingsViewModel.Themes (System, Light, Dark);
/// SelectedIndex binds two-way to ThemeIndex.
/// </summary>
public class ThemePicker : ListBox
{
    protected override Type StyleKeyOverride => typeof(ListBox);

    public ThemePicker()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });
        ItemsSource = new[] { "System", "Light", "Dark" };
        Classes.Add("themePicker");
    }
}
