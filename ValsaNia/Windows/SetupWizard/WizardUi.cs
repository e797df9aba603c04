using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ValsaNia.Features.SetupWizard;

/// <summary>The few bound elements the wizard's code-made step controls are built from.</summary>
internal static class WizardUi
{
    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    public static TextBlock Text(string path, double fontSize = 13) =>
        Bind(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = fontSize, Margin = new Thickness(0, 4, 0, 4) }, TextBlock.TextProperty, path);

    public static TextBox Input(string path) =>
        Bind(new TextBox { Margin = new Thickness(0, 4, 0, 4) }, TextBox.TextProperty, path, UpdateSourceTrigger.PropertyChanged);

    public static CheckBox Check(string content, string path) =>
        Bind(new CheckBox { Content = content, Margin = new Thickness(0, 4, 0, 4) }, CheckBox.IsCheckedProperty, path);

    public static Button Button(string content, string commandPath) =>
        Bind(new Button { Content = content, MinWidth = 90, Margin = new Thickness(0, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left }, System.Windows.Controls.Primitives.ButtonBase.CommandProperty, commandPath);

    public static ItemsControl List(string path) =>
        Bind(new ItemsControl { Margin = new Thickness(0, 4, 0, 4) }, ItemsControl.ItemsSourceProperty, path);

    public static T Bind<T>(T element, DependencyProperty property, string path, UpdateSourceTrigger trigger = UpdateSourceTrigger.Default) where T : FrameworkElement
    {
        element.SetBinding(property, new Binding(path) { UpdateSourceTrigger = trigger });
        return element;
    }
}
