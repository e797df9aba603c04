using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

/// <summary>
/// Avalonia twin of the WPF SectionHeader (ValsaNia.Controls): a card section's title, a grip whose press starts
/// a card drag (CardDragStartedEvent, handled by CardReorderController) and a settings button shown
/// when SettingsCommand is set.
/// </summary>
public sealed class SectionHeader : UserControl
{
    /// <summary>
    /// Bubbles from the header, so an ancestor can start the card drag from the grip press.
    /// </summary>
    public static readonly RoutedEvent<CardDragEventArgs> CardDragStartedEvent =
        RoutedEvent.Register<SectionHeader, CardDragEventArgs>(nameof(CardDragStarted), RoutingStrategies.Bubble);

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<SectionHeader, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<ICommand?> SettingsCommandProperty =
        AvaloniaProperty.Register<SectionHeader, ICommand?>(nameof(SettingsCommand));

    public SectionHeader()
    {
        // The transparent background makes the whole 18-wide grip hit-testable, not only the
        // strokes of the path.
        var grip = new Border
        {
            Width = 18,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Child = new Path
            {
                Data = Geometry.Parse("M0,0 H10 M0,4 H10 M0,8 H10"),
                StrokeThickness = 1.5,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The path's stroke follows the header's Foreground, so the grip takes the same colour as
        // the title.
        grip.Classes.Add("sectionHeaderGrip");
        ((Path)grip.Child).Bind(Shape.StrokeProperty, this.GetObservable(ForegroundProperty));
        grip.PointerPressed += (_, e) =>
        {
            // Marks the press handled so ancestors don't also react to it.
            e.Handled = true;
            // The original pointer event is passed in the args, so the drag handler can use that
            // press.
            RaiseEvent(new CardDragEventArgs(CardDragStartedEvent, this, e));
        };

        var title = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("sectionHeaderTitle");
        title.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
        Grid.SetColumn(title, 1);

        var settings = new Button { Content = "\u2699", Padding = new Thickness(6, 0), Background = Brushes.Transparent };
        settings.Classes.Add("sectionHeaderSettings");
        settings.Bind(Button.CommandProperty, this.GetObservable(SettingsCommandProperty));
        // A null SettingsCommand hides the button, so a visible button always has a command.
        settings.Bind(IsVisibleProperty, this.GetObservable(SettingsCommandProperty, command => command is not null));
        Grid.SetColumn(settings, 2);

        // Columns: grip, title taking the remaining width, settings button.
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6,
            Children = { grip, title, settings },
        };
    }

    public event EventHandler<CardDragEventArgs> CardDragStarted
    {
        add => AddHandler(CardDragStartedEvent, value);
        remove => RemoveHandler(CardDragStartedEvent, value);
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public ICommand? SettingsCommand
    {
        get => GetValue(SettingsCommandProperty);
        set => SetValue(SettingsCommandProperty, value);
    }
}
