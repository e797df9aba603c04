/*
 * Backs a user control with two Avalonia styled properties, an item collection and a selected
 * item, so callers can supply items and track selection through bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace ValsaNia.Mac.Controls.General;

public partial class NavigationListControl : UserControl
{
    public static readonly StyledProperty<System.Collections.IEnumerable?> ItemsSourceProperty =
    global::Avalonia.AvaloniaProperty.Register<NavigationListControl, System.Collections.IEnumerable?>(nameof(ItemsSource));

    /// <summary>
    /// Two-way by default, so a binding without an explicit mode also writes selection changes back
    /// to its source.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        global::Avalonia.AvaloniaProperty.Register<NavigationListControl, object?>(nameof(SelectedItem),
            defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

    public NavigationListControl()
    {
        // Loads the paired markup to build the control's visual tree.
        InitializeComponent();
    }

    public System.Collections.IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }
}
