/*
 * Turns a Slider into a round dial that shows Value as IndicatorAngle over a 270° sweep from -135°
 * to 135°, unless a finite RotationAngle overrides it. A tick-scale geometry is rebuilt whenever
 * Minimum, Maximum or TickFrequency changes. Dragging, the mouse wheel and outside callers all
 * change the value through SetDialValue, which clamps and can snap to ticks. The drag state in
 * _dragging, _dragOrigin and _dragValue is cleared on button release, on lost capture, and when
 * the dial is disabled or unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValsaNia.Controls.General;

/// <summary>A circular value control whose pointer input applies its complete ergonomic envelope.</summary>
public class RotaryDial : Slider
{
    /// <summary>
    /// The -135° default is the start of the sweep, where a value at Minimum points.
    /// </summary>
    private static readonly DependencyPropertyKey IndicatorAnglePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IndicatorAngle),
        typeof(double),
        typeof(RotaryDial),
        new PropertyMetadata(-135d));

    public static readonly DependencyProperty IndicatorAngleProperty = IndicatorAnglePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey ScaleGeometryPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(ScaleGeometry),
        typeof(Geometry),
        typeof(RotaryDial),
        new PropertyMetadata(Geometry.Empty));

    public static readonly DependencyProperty ScaleGeometryProperty = ScaleGeometryPropertyKey.DependencyProperty;

    public static readonly DependencyProperty UseDimpleIndicatorProperty = DependencyProperty.Register(
        nameof(UseDimpleIndicator),
        typeof(bool),
        typeof(RotaryDial),
        new PropertyMetadata(false));

    // Double.NaN means use the standard 270° continuum derived from Value.
    public static readonly DependencyProperty RotationAngleProperty = DependencyProperty.Register(
        nameof(RotationAngle),
        typeof(double),
        typeof(RotaryDial),
        new PropertyMetadata(double.NaN, (d, _) => ((RotaryDial)d).UpdateAngle()));

    public double IndicatorAngle => (double)GetValue(IndicatorAngleProperty);
    public Geometry ScaleGeometry => (Geometry)GetValue(ScaleGeometryProperty);

    public double RotationAngle
    {
        get => (double)GetValue(RotationAngleProperty);
        set => SetValue(RotationAngleProperty, value);
    }

    public bool UseDimpleIndicator
    {
        get => (bool)GetValue(UseDimpleIndicatorProperty);
        set => SetValue(UseDimpleIndicatorProperty, value);
    }

    static RotaryDial()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(RotaryDial),
            new FrameworkPropertyMetadata(typeof(RotaryDial)));
    }

    public RotaryDial()
    {
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled)
                EndDrag();
        };
        Unloaded += (_, _) => EndDrag();
        // Builds the initial scale so a geometry exists before any range change arrives.
        UpdateScale();
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        UpdateAngle();
    }

    protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
    {
        base.OnMinimumChanged(oldMinimum, newMinimum);
        UpdateScale();
    }

    protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
    {
        base.OnMaximumChanged(oldMaximum, newMaximum);
        UpdateScale();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == TickFrequencyProperty)
            UpdateScale();
    }

    private void UpdateAngle()
    {
        // Fraction of the range reached by Value, clamped to 0..1 and spread over 270°. Example:
        // Minimum 0, Maximum 4, Value 1 gives 0.25 and -135 + 67.5 = -67.5°. When Maximum does not
        // exceed Minimum the angle stays at -135°.
        double progress = Maximum > Minimum ? (Value - Minimum) / (Maximum - Minimum) : 0d;
        SetValue(IndicatorAnglePropertyKey,
            double.IsFinite(RotationAngle) ? RotationAngle : -135d + 270d * Math.Clamp(progress, 0d, 1d));
    }

    private void UpdateScale()
    {
        // The angle also depends on Minimum and Maximum, so it is refreshed together with the
        // scale.
        UpdateAngle();

        StreamGeometry scale = new();
        using (StreamGeometryContext context = scale.Open())
        {
            double frequency = TickFrequency;
            // One interval per TickFrequency step, or 14 when the frequency is not positive,
            // rounded up and held between 2 and 28. Example: Minimum -1, Maximum 2, frequency 1
            // give 3 intervals and 4 marks at -135°, -45°, 45° and 135°.
            double tickCount = frequency > 0
                ? (Maximum - Minimum) / frequency
                : 14;
            int ticks = (int)Math.Clamp(Math.Ceiling(tickCount), 2, 28);
            for (int i = 0; i <= ticks; ++i)
            {
                // Angles run clockwise from straight up around the point (56, 56), matching the
                // range of IndicatorAngle.
                double radians = (-135d + 270d * i / ticks) * Math.PI / 180d;
                Point At(double radius) => new(
                    56d + radius * Math.Sin(radians),
                    56d - radius * Math.Cos(radians));
                // Both ends, plus the midpoint when the count is even, are major ticks that start
                // at radius 46 instead of 48; every tick ends at 51.
                bool major = i == 0 || i == ticks || i * 2 == ticks;
                context.BeginFigure(At(major ? 46 : 48), false, false);
                context.LineTo(At(51), true, false);
            }
        }
        scale.Freeze();
        SetValue(ScaleGeometryPropertyKey, scale);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!IsEnabled)
            return;
        Focus();
        _dragOrigin = e.GetPosition(this);
        _dragValue = Value;
        // The start point and start value are kept so each move recomputes the value from the
        // drag's beginning instead of summing increments; marking the press handled keeps it from
        // reaching later handlers.
        _dragging = CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging)
            return;
        // A move with the button already up ends a drag whose release never arrived here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag();
            return;
        }

        Point position = e.GetPosition(this);
        // Upward and rightward movement both raise the value, each net pixel adding SmallChange/6.
        // Example: SmallChange 1, pointer 12 px up and 6 px left of the origin gives 6 px and +1.
        double distance = _dragOrigin.Y - position.Y + position.X - _dragOrigin.X;
        SetDialValue(_dragValue + distance * SmallChange / 6d);
        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging)
            return;
        EndDrag();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture can end without a button-up reaching this control, so the drag flag is cleared
        // here as well.
        _dragging = false;
        base.OnLostMouseCapture(e);
    }

    private void EndDrag()
    {
        _dragging = false;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    private bool _dragging;
    private Point _dragOrigin;
    private double _dragValue;
    /// <summary>
    /// Wheel delta not yet worth a whole step; it keeps its sign.
    /// </summary>
    private int _wheelRemainder;

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // The wheel turns the dial only while keyboard focus is inside it, so scrolling across an
        // unfocused dial changes nothing.
        if (!IsEnabled || !IsKeyboardFocusWithin)
            return;

        _wheelRemainder += e.Delta;
        // Each 120 units of delta make one SmallChange step. Integer division truncates toward
        // zero and the remainder carries over. Example: two deltas of 60 give 0 and then 1 step;
        // -180 gives -1 step and leaves -60.
        int steps = _wheelRemainder / 120;
        _wheelRemainder %= 120;
        SetDialValue(Value + steps * SmallChange);
        e.Handled = true;
    }

    /// <summary>
    /// Shared path for dragging, the wheel and the selector's buttons; it ignores non-finite values
    /// and disabled dials. Snapping rounds to the nearest tick counted from Minimum, halves away
    /// from zero, and then clamps again because a snapped value can pass Maximum. Example: Minimum
    /// 0, Maximum 2.5, frequency 1, value 2.5 snaps to 3 and ends at 2.5. SetCurrentValue leaves
    /// any binding on Value in place.
    /// </summary>
    internal void SetDialValue(double value)
    {
        if (!IsEnabled || !double.IsFinite(value))
            return;

        value = Math.Clamp(value, Minimum, Maximum);
        if (IsSnapToTickEnabled && TickFrequency > 0)
            value = Minimum + Math.Round((value - Minimum) / TickFrequency, MidpointRounding.AwayFromZero)
                * TickFrequency;
        SetCurrentValue(Slider.ValueProperty, Math.Clamp(value, Minimum, Maximum));
    }
}
