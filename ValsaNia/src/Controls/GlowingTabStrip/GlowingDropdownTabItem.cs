using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ValsaNia.Features.ApplicationFeatures.Modes;

namespace ValsaNia.Controls.GlowingTabStrip;

/// <summary>
/// A <see cref="GlowingTabItem"/> with an optional dropdown popup for mode switching.
/// </summary>
internal class GlowingDropdownTabItem : GlowingTabItem
{
    /// <summary>
    /// Binds two-way by default so a popup IsOpen binding can both open the dropdown and report it
    /// closed.
    /// </summary>
    public static readonly DependencyProperty IsDropdownOpenProperty =
        DependencyProperty.Register(nameof(IsDropdownOpen), typeof(bool), typeof(GlowingDropdownTabItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsDropdownOpenChanged));

    public static readonly DependencyProperty DropdownContentProperty =
        DependencyProperty.Register(nameof(DropdownContent), typeof(object), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DropdownContentTemplateProperty =
        DependencyProperty.Register(nameof(DropdownContentTemplate), typeof(DataTemplate), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ChangesModeProperty =
        DependencyProperty.Register(nameof(ChangesMode), typeof(bool), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowChevronProperty =
        DependencyProperty.Register(nameof(ShowChevron), typeof(bool), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(true));

    public static readonly DependencyProperty OrderProperty =
        DependencyProperty.Register(nameof(Order), typeof(int), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(0));

    public static readonly DependencyProperty SubModesProperty =
        DependencyProperty.Register(nameof(SubModes), typeof(IReadOnlyList<IApplicationMode>), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DefaultLabelProperty =
        DependencyProperty.Register(nameof(DefaultLabel), typeof(string), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DefaultIconGeometryProperty =
        DependencyProperty.Register(nameof(DefaultIconGeometry), typeof(Geometry), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DefaultIconSourceProperty =
        DependencyProperty.Register(nameof(DefaultIconSource), typeof(ImageSource), typeof(GlowingDropdownTabItem),
            new PropertyMetadata(null));

    static GlowingDropdownTabItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlowingDropdownTabItem),
            new FrameworkPropertyMetadata(typeof(GlowingDropdownTabItem)));
    }

    public bool IsDropdownOpen
    {
        get => (bool)GetValue(IsDropdownOpenProperty);
        set => SetValue(IsDropdownOpenProperty, value);
    }

    private static void OnIsDropdownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((GlowingDropdownTabItem)d).UpdateDropdownVisualState((bool)e.NewValue);
    }

    public object? DropdownContent
    {
        get => GetValue(DropdownContentProperty);
        set => SetValue(DropdownContentProperty, value);
    }

    public DataTemplate? DropdownContentTemplate
    {
        get => (DataTemplate?)GetValue(DropdownContentTemplateProperty);
        set => SetValue(DropdownContentTemplateProperty, value);
    }

    /// <summary>
    /// When true, clicking this tab changes the current mode entirely
    /// instead of showing sub-modes in a dropdown.
    /// </summary>
    public bool ChangesMode
    {
        get => (bool)GetValue(ChangesModeProperty);
        set => SetValue(ChangesModeProperty, value);
    }

    /// <summary>
    /// When false, hides the dropdown chevron arrow even if DropdownContent is set.
    /// </summary>
    public bool ShowChevron
    {
        get => (bool)GetValue(ShowChevronProperty);
        set => SetValue(ShowChevronProperty, value);
    }

    /// <summary>
    /// Controls the display order of mode tabs in the tab strip.
    /// Lower values appear first.
    /// </summary>
    public int Order
    {
        get => (int)GetValue(OrderProperty);
        set => SetValue(OrderProperty, value);
    }

    /// <summary>
    /// Sub-modes that appear in the dropdown.
    /// </summary>
    public IReadOnlyList<IApplicationMode>? SubModes
    {
        get => (IReadOnlyList<IApplicationMode>?)GetValue(SubModesProperty);
        set => SetValue(SubModesProperty, value);
    }

    /// <summary>
    /// Default label used by <see cref="ResetToDefaults"/>.
    /// </summary>
    public string DefaultLabel
    {
        get => (string)GetValue(DefaultLabelProperty);
        set => SetValue(DefaultLabelProperty, value);
    }

    /// <summary>
    /// Default icon geometry used by <see cref="ResetToDefaults"/>.
    /// </summary>
    public Geometry? DefaultIconGeometry
    {
        get => (Geometry?)GetValue(DefaultIconGeometryProperty);
        set => SetValue(DefaultIconGeometryProperty, value);
    }

    /// <summary>
    /// Default icon source used by <see cref="ResetToDefaults"/>.
    /// </summary>
    public ImageSource? DefaultIconSource
    {
        get => (ImageSource?)GetValue(DefaultIconSourceProperty);
        set => SetValue(DefaultIconSourceProperty, value);
    }

    public static readonly RoutedEvent DropdownToggledEvent =
        EventManager.RegisterRoutedEvent(nameof(DropdownToggled), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(GlowingDropdownTabItem));

    public event RoutedEventHandler DropdownToggled
    {
        add => AddHandler(DropdownToggledEvent, value);
        remove => RemoveHandler(DropdownToggledEvent, value);
    }

    /// <summary>
    /// Without dropdown content it acts as a plain tab. Otherwise it selects according to
    /// ChangesMode and then always toggles the dropdown.
    /// </summary>
    protected override void OnClick()
    {
        // If no dropdown content, behave like a plain tab
        if (DropdownContent == null)
        {
            base.OnClick();
            return;
        }

        if (ChangesMode)
        {
            // Changes mode → switch to this mode
            base.OnClick();
        }
        else
        {
            // Sub-modes only — switch to the item's current sub-mode
            // (skipped when no sub-mode is loaded)
            var subModes = SubModes;
            // A sub-mode tab selects only once a sub-mode has been applied, i.e. Mode is set and
            // SubModes is not empty; otherwise the click only opens the dropdown so one can be
            // picked.
            if (subModes is { Count: > 0 } && Mode is not null)
            {
                base.OnClick();
            }
        }

        // Toggle the dropdown
        IsDropdownOpen = !IsDropdownOpen;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // If no dropdown content, behave like a plain tab
        if (DropdownContent == null)
        {
            base.OnKeyDown(e);
            return;
        }

        // Enter, Space or Down to toggle the dropdown
        if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Down)
        {
            IsDropdownOpen = !IsDropdownOpen;
            e.Handled = true;
        }
        // Escape: close the dropdown if open
        else if (e.Key == Key.Escape && IsDropdownOpen)
        {
            IsDropdownOpen = false;
            e.Handled = true;
        }
        else
        {
            // Non-dropdown keys: behave like a plain tab
            base.OnKeyDown(e);
        }
    }

    /// <summary>
    /// Restores the label and icons to their defaults and clears Mode, which leaves sub-mode clicks
    /// selecting nothing until ApplySubMode runs again.
    /// </summary>
    internal void ResetToDefaults()
    {
        Label = DefaultLabel;
        IconGeometry = DefaultIconGeometry;
        IconSource = DefaultIconSource;
        Mode = null;
    }

    /// <summary>
    /// Shows the sub-mode on the tab. The geometry is replaced even when the path data is empty, so
    /// a stale icon from the previous sub-mode never stays.
    /// </summary>
    internal void ApplySubMode(IApplicationMode subMode)
    {
        Mode = subMode;
        Label = subMode.DisplayName;
        IconSource = subMode.IconSource;
        Geometry? parsedGeometry = null;
        if (!string.IsNullOrWhiteSpace(subMode.IconPathData))
        {
            // Bad path data leaves the geometry null instead of throwing while the tab updates.
            try { parsedGeometry = Geometry.Parse(subMode.IconPathData); } catch { /* ignore malformed data */ }
        }

        IconGeometry = parsedGeometry;
    }

    private void UpdateDropdownVisualState(bool isOpen)
    {
        VisualStateManager.GoToState(this, isOpen ? "DropdownOpen" : "DropdownClosed", true);
        // The DropdownToggled event bubbles on every open and close, including closes started by
        // the popup itself.
        RaiseEvent(new RoutedEventArgs(DropdownToggledEvent, this));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Reset the open state whenever the popup closes
        if (GetTemplateChild("PART_DropdownPopup") is Popup popup)
        {
            // A popup that closes itself, for example on a click outside it, clears IsDropdownOpen
            // so state and visuals stay in sync.
            popup.Closed += (_, _) => IsDropdownOpen = false;
        }
    }
}
