using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

/// <summary>
/// Lists an amplifier's input sources as buttons; a click runs SelectSourceCommand with the
/// InputSourceItem. The selected source carries the "selected" class, a pending one "pending".
/// </summary>
public class InputSourceSelector : UserControl
{
    public static readonly StyledProperty<IEnumerable?> InputSourcesProperty =
        AvaloniaProperty.Register<InputSourceSelector, IEnumerable?>(nameof(InputSources));

    /// <summary>
    /// Binds two-way by default. This control never reads or writes it; buttons take their selected
    /// look from each item's IsSelected.
    /// </summary>
    public static readonly StyledProperty<InputSourceItem?> SelectedSourceProperty =
        AvaloniaProperty.Register<InputSourceSelector, InputSourceItem?>(nameof(SelectedSource), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> SelectSourceCommandProperty =
        AvaloniaProperty.Register<InputSourceSelector, ICommand?>(nameof(SelectSourceCommand));

    public InputSourceSelector()
    {
        var list = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<InputSourceItem>((item, _) =>
            {
                // The item itself is the parameter, so SelectSourceCommand receives the
                // InputSourceItem.
                var button = new Button { Margin = new Thickness(0, 0, 6, 6), CommandParameter = item };
                button.Classes.Add("inputSource");
                button.Bind(ContentProperty, new Binding(nameof(InputSourceItem.Name)));
                // Bound through an observable, so a command assigned after the buttons exist still
                // reaches them.
                button.Bind(Button.CommandProperty, this.GetObservable(SelectSourceCommandProperty));
                button.Classes.Set("selected", item?.IsSelected == true);
                if (item is not null)
                {
                    // Any property change on the item, not only IsSelected or IsPending,
                    // re-applies both classes. The handler stays attached as long as the item
                    // lives.
                    item.PropertyChanged += (_, _) =>
                    {
                        button.Classes.Set("selected", item.IsSelected);
                        button.Classes.Set("pending", item.IsPending);
                    };
                }
                return button;
            }),
        };
        // ItemsSource follows InputSources; a null value shows no buttons.
        list.Bind(ItemsControl.ItemsSourceProperty, this.GetObservable(InputSourcesProperty));
        Content = list;
    }

    public IEnumerable? InputSources
    {
        get => GetValue(InputSourcesProperty);
        set => SetValue(InputSourcesProperty, value);
    }

    public InputSourceItem? SelectedSource
    {
        get => GetValue(SelectedSourceProperty);
        set => SetValue(SelectedSourceProperty, value);
    }

    public ICommand? SelectSourceCommand
    {
        get => GetValue(SelectSourceCommandProperty);
        set => SetValue(SelectSourceCommandProperty, value);
    }
}
