using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValsaNia.Controls.General;

/// <summary>
/// A breadcrumb trail of <see cref="IBreadcrumbItem"/>s; clicking a crumb runs ItemClickedCommand with that item.
/// </summary>
public partial class BreadcrumbControl : UserControl
{
    /// <summary>
    /// Both properties have no default and no change callback, so nothing in this class reacts when
    /// they are set.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(BreadcrumbControl));

    public static readonly DependencyProperty ItemClickedCommandProperty =
        DependencyProperty.Register(nameof(ItemClickedCommand), typeof(ICommand), typeof(BreadcrumbControl));

    public BreadcrumbControl()
    {
        InitializeComponent();
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand? ItemClickedCommand
    {
        get => (ICommand?)GetValue(ItemClickedCommandProperty);
        set => SetValue(ItemClickedCommandProperty, value);
    }
}
