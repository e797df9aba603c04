/*
 * Header strip for a card section that holds a title, a margin and a settings command, and plays
 * grip and gear animations on hover. On Loaded it walks up the visual tree to the nearest ancestor
 * UserControl and listens to that control's mouse enter and leave events. If it finds none, it
 * listens on its own RootGrid. Unloaded removes those handlers. Pressing the grip handle raises
 * the bubbling CardDragStarted routed event.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValsaNia.Controls.AudioComponents.ControlCard;

public partial class SectionHeader : UserControl
{
    /// <summary>
    /// The event bubbles, so a container holding several headers can handle every drag start with
    /// one handler.
    /// </summary>
    public static readonly RoutedEvent CardDragStartedEvent = EventManager.RegisterRoutedEvent(
        nameof(CardDragStarted),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(SectionHeader));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(SectionHeader),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HeaderMarginProperty = DependencyProperty.Register(
        nameof(HeaderMargin),
        typeof(Thickness),
        typeof(SectionHeader),
        new PropertyMetadata(new Thickness(0, 12, 0, 10)));

    public static readonly DependencyProperty SettingsCommandProperty = DependencyProperty.Register(
        nameof(SettingsCommand),
        typeof(ICommand),
        typeof(SectionHeader),
        new PropertyMetadata(null));

    /// <summary>
    /// This element's mouse enter and leave events drive the hover animations. It is null before
    /// Loaded and again after Unloaded.
    /// </summary>
    private FrameworkElement? _hoverScope;

    public SectionHeader()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event RoutedEventHandler CardDragStarted
    {
        add => AddHandler(CardDragStartedEvent, value);
        remove => RemoveHandler(CardDragStartedEvent, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Thickness HeaderMargin
    {
        get => (Thickness)GetValue(HeaderMarginProperty);
        set => SetValue(HeaderMarginProperty, value);
    }

    public ICommand? SettingsCommand
    {
        get => (ICommand?)GetValue(SettingsCommandProperty);
        set => SetValue(SettingsCommandProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after re-parenting, so handlers on the previous scope are removed
        // before new ones are attached.
        DetachHoverScope();

        _hoverScope = RootGrid;
        for (DependencyObject? parent = VisualTreeHelper.GetParent(this);
             parent is not null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is UserControl sectionControl)
            {
                // With a null Background the section's empty areas are not hit-tested, so hover
                // would register only over its children. Transparent fixes this without a visible
                // change, and SetCurrentValue keeps any existing binding or style.
                if (sectionControl.Background is null)
                {
                    sectionControl.SetCurrentValue(Control.BackgroundProperty, Brushes.Transparent);
                }

                _hoverScope = sectionControl;
                break;
            }
        }

        _hoverScope.MouseEnter += Section_OnMouseEnter;
        _hoverScope.MouseLeave += Section_OnMouseLeave;
        // This matches the animations to the pointer's current position, which may already be
        // inside the scope when Loaded runs.
        UpdateHover(_hoverScope.IsMouseOver);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachHoverScope();
        UpdateHover(false);
    }

    private void DetachHoverScope()
    {
        if (_hoverScope is null)
        {
            return;
        }

        _hoverScope.MouseEnter -= Section_OnMouseEnter;
        _hoverScope.MouseLeave -= Section_OnMouseLeave;
        _hoverScope = null;
    }

    private void Section_OnMouseEnter(object sender, MouseEventArgs e)
    {
        UpdateHover(true);
    }

    private void Section_OnMouseLeave(object sender, MouseEventArgs e)
    {
        UpdateHover(false);
    }

    private void UpdateHover(bool isHovered)
    {
        // Begin(this) resolves the storyboard's targets within this control's namescope.
        var gripStoryboard = (Storyboard)Resources[isHovered ? "GripHoverInStoryboard" : "GripHoverOutStoryboard"];
        gripStoryboard.Begin(this);

        var gearStoryboard = (Storyboard)Resources[isHovered ? "GearHoverInStoryboard" : "GearHoverOutStoryboard"];
        gearStoryboard.Begin(this);
    }

    private void GirderHandle_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled stops it from bubbling further as a mouse event.
        e.Handled = true;
        RaiseEvent(new CardDragEventArgs(CardDragStartedEvent, this));
    }
}
