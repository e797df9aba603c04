/*
 * A clickable tab that shows an icon and a label and turns two inputs, IsSelected and whether the
 * mouse is over it, into one of four named visual states in its template. Selection changes and
 * mouse enter and leave animate into the new state, while applying the template jumps to it
 * directly. The color and glow properties keep their defaults until an owner writes theme colors
 * onto them. Every Label change is also copied into the automation name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNia.Features.ApplicationFeatures.Modes;

namespace ValsaNia.Controls.GlowingTabStrip;

/// <summary>
/// A single tab inside a <see cref="GlowingTabStrip"/>. Renders the mode's icon
/// geometry above the mode's display name with hover, selection and signal-glow
/// visual states.
/// </summary>
internal class GlowingTabItem : ButtonBase
{
    static GlowingTabItem()
    {
        // Looks the style up under this type's own key, so the template that declares the four
        // visual states is the one applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GlowingTabItem),
            new FrameworkPropertyMetadata(typeof(GlowingTabItem)));
        // Tabs accept keyboard focus, which lets the strip move focus from tab to tab with the
        // arrow keys.
        FocusableProperty.OverrideMetadata(typeof(GlowingTabItem),
            new FrameworkPropertyMetadata(true));
    }

    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(IApplicationMode), typeof(GlowingTabItem),
            new PropertyMetadata(default(IApplicationMode)));

    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(GlowingTabItem),
            new PropertyMetadata(false, OnIsSelectedChanged));

    public static readonly DependencyProperty IconGeometryProperty =
        DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(GlowingTabItem),
            new PropertyMetadata(default(Geometry)));

    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(GlowingTabItem),
            new PropertyMetadata(default(ImageSource)));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(GlowingTabItem),
            new PropertyMetadata(string.Empty, OnLabelChanged));

    /// <summary>
    /// This and the other three colors are fallback values that stay in effect until the owning
    /// strip writes the theme's resource colors onto the tab.
    /// </summary>
    public static readonly DependencyProperty InactiveColorProperty =
        DependencyProperty.Register(nameof(InactiveColor), typeof(Color), typeof(GlowingTabItem),
            new PropertyMetadata(Color.FromRgb(138, 131, 120)));

    public static readonly DependencyProperty HoverColorProperty =
        DependencyProperty.Register(nameof(HoverColor), typeof(Color), typeof(GlowingTabItem),
            new PropertyMetadata(Color.FromRgb(201, 194, 181)));

    public static readonly DependencyProperty ActiveTextColorProperty =
        DependencyProperty.Register(nameof(ActiveTextColor), typeof(Color), typeof(GlowingTabItem),
            new PropertyMetadata(Color.FromRgb(245, 240, 230)));

    public static readonly DependencyProperty GlowColorProperty =
        DependencyProperty.Register(nameof(GlowColor), typeof(Color), typeof(GlowingTabItem),
            new PropertyMetadata(Color.FromRgb(200, 133, 10)));

    /// <summary>
    /// Unlike the strip's property of the same name, this value is not coerced, so it holds
    /// whatever the strip or a binding assigns.
    /// </summary>
    public static readonly DependencyProperty GlowIntensityProperty =
        DependencyProperty.Register(nameof(GlowIntensity), typeof(double), typeof(GlowingTabItem),
            new PropertyMetadata(0.7));

    public GlowingTabItem()
    {
        // Set as a local value, so it takes precedence over any Cursor setter in the style.
        Cursor = Cursors.Hand;
    }

    public IApplicationMode? Mode
    {
        get => (IApplicationMode?)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// A selection change moves into the new state with transitions, unlike template application.
    /// </summary>
    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((GlowingTabItem)d).UpdateVisualStates(useTransitions: true);
    }

    public Geometry? IconGeometry
    {
        get => (Geometry?)GetValue(IconGeometryProperty);
        set => SetValue(IconGeometryProperty, value);
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The label doubles as the UI Automation name, so assistive tools announce the tab by its
        // text.
        AutomationProperties.SetName(d, (string?)e.NewValue);
    }

    public Color InactiveColor
    {
        get => (Color)GetValue(InactiveColorProperty);
        set => SetValue(InactiveColorProperty, value);
    }

    public Color HoverColor
    {
        get => (Color)GetValue(HoverColorProperty);
        set => SetValue(HoverColorProperty, value);
    }

    public Color ActiveTextColor
    {
        get => (Color)GetValue(ActiveTextColorProperty);
        set => SetValue(ActiveTextColorProperty, value);
    }

    public Color GlowColor
    {
        get => (Color)GetValue(GlowColorProperty);
        set => SetValue(GlowColorProperty, value);
    }

    public double GlowIntensity
    {
        get => (double)GetValue(GlowIntensityProperty);
        set => SetValue(GlowIntensityProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // No transitions here: a newly applied template shows the current state immediately
        // instead of animating into it.
        UpdateVisualStates(useTransitions: false);
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Enter and leave re-evaluate the state because IsMouseOver is one of the two inputs to
        // the state name.
        UpdateVisualStates(useTransitions: true);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        UpdateVisualStates(useTransitions: true);
    }

    /// <summary>
    /// Re-applies the current visual state so that state-bound brushes such as
    /// the accent highlight rectangle resolve their dynamic resources after a
    /// runtime theme switch.
    /// </summary>
    internal void RefreshThemeResources()
    {
        // This names the Normal state of the opposite selection. VisualStateManager does nothing
        // when asked for the state the group is already in, so moving to a different state first
        // makes the following UpdateVisualStates call actually re-apply the current state and
        // re-resolve its brushes.
        var stateName = IsSelected ? "UnselectedNormal" : "SelectedNormal";
        // There are no transitions, so the intermediate state is never visibly animated.
        VisualStateManager.GoToState(this, stateName, false);
        UpdateVisualStates(useTransitions: false);
    }

    private protected virtual void UpdateVisualStates(bool useTransitions)
    {
        // Two booleans pick one of four states. For example, selected with the mouse over gives
        // SelectedMouseOver, and unselected without the mouse gives UnselectedNormal. A name
        // missing from the template makes GoToState return false and leaves the visuals unchanged.
        var stateName = IsSelected
            ? (IsMouseOver ? "SelectedMouseOver" : "SelectedNormal")
            : (IsMouseOver ? "UnselectedMouseOver" : "UnselectedNormal");

        VisualStateManager.GoToState(this, stateName, useTransitions);
    }
}
