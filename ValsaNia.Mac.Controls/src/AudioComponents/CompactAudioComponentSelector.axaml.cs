/*
 * Exposes two bindable styled properties on a user control whose layout comes from its XAML:
 * ItemsSource, the collection of choices, and SelectedItem, the current CompactAudioComponentItem.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.AudioComponents;

public partial class CompactAudioComponentSelector : UserControl
{
  public static readonly global::Avalonia.StyledProperty<System.Collections.IEnumerable?> ItemsSourceProperty =
      global::Avalonia.AvaloniaProperty.Register<CompactAudioComponentSelector, System.Collections.IEnumerable?>(nameof(ItemsSource));

  /// <summary>
  /// SelectedItem binds two-way by default, so a binding that gives no mode also pushes the
  /// control's selection back to the bound source.
  /// </summary>
  public static readonly global::Avalonia.StyledProperty<CompactAudioComponentItem?> SelectedItemProperty =
      global::Avalonia.AvaloniaProperty.Register<CompactAudioComponentSelector, CompactAudioComponentItem?>(nameof(SelectedItem), defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

  public CompactAudioComponentSelector()
  {
    InitializeComponent();
  }

  public System.Collections.IEnumerable? ItemsSource
  {
    get => GetValue(ItemsSourceProperty);
    set => SetValue(ItemsSourceProperty, value);
  }

  public CompactAudioComponentItem? SelectedItem
  {
    get => GetValue(SelectedItemProperty);
    set => SetValue(SelectedItemProperty, value);
  }
}
