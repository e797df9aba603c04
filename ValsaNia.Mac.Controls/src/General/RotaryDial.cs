/*
 * Maps the slider's value onto a 270-degree sweep from -135 to +135 degrees and builds tick-mark
 * geometry along that arc. Changes to Value or RotationAngle recompute IndicatorAngle. Changes to
 * the range or tick frequency rebuild ScaleGeometry, which recomputes the angle too. Left-button
 * drags and wheel input both go through SetDialValue, which clamps and optionally snaps before
 * writing Value. A drag lasts while _dragPointer is set; release, capture loss, disabling or
 * detaching clear it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace ValsaNia.Mac.Controls.General;

/// <summary>
/// Rotary dial control that changes its value by dragging or the mouse wheel
/// and draws a tick scale around the knob.
/// </summary>
public class RotaryDial : Slider
{
    /// <summary>
    /// Only UpdateAngle writes this, through SetCurrentValue, since the CLR property is read-only;
    /// the default matches the minimum end of the sweep.
    /// </summary>
    public static readonly StyledProperty<double> IndicatorAngleProperty =
        AvaloniaProperty.Register<RotaryDial, double>(
            nameof(IndicatorAngle),
            -135d,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<Geometry?> ScaleGeometryProperty =
        AvaloniaProperty.Register<RotaryDial, Geometry?>(
            nameof(ScaleGeometry),
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<bool> UseDimpleIndicatorProperty =
        AvaloniaProperty.Register<RotaryDial, bool>(
            nameof(UseDimpleIndicator),
            false);

    /// <summary>
    /// NaN means the angle is derived from Value; any finite value replaces the computed angle
    /// outright.
    /// </summary>
    public static readonly StyledProperty<double> RotationAngleProperty =
        AvaloniaProperty.Register<RotaryDial, double>(
            nameof(RotationAngle),
            double.NaN);

    /// <summary>
    /// Moves are measured from the press position and the Value at press time, not accumulated, so
    /// clamping or snapping on one move never compounds into the next.
    /// </summary>
    private Point _dragOrigin;
    private double _dragValue;
    /// <summary>
    /// Non-null only during a drag; the pointer handlers ignore every other pointer.
    /// </summary>
    private IPointer? _dragPointer;

    /// <summary>
    /// Angle (in degrees) for the rotary dial indicator.
    /// </summary>
    public double IndicatorAngle => GetValue(IndicatorAngleProperty);

    /// <summary>
    /// Geometry used to render the tick marks around the dial.
    /// </summary>
    public Geometry? ScaleGeometry => GetValue(ScaleGeometryProperty);

    /// <summary>
    /// Whether to render dial indicator as dimple or not.
    /// </summary>
    public bool UseDimpleIndicator
    {
        get => GetValue(UseDimpleIndicatorProperty);
        set => SetValue(UseDimpleIndicatorProperty, value);
    }

    /// <summary>
    /// The angle (in degrees) of the rotation of the indicator.
    /// If NaN (default), it's auto-computed from the value.
    /// </summary>
    public double RotationAngle
    {
        get => GetValue(RotationAngleProperty);
        set => SetValue(RotationAngleProperty, value);
    }

    public RotaryDial()
    {
        // Builds the initial scale from the default range, and through it sets the initial angle.
        UpdateScale();
        DetachedFromVisualTree += (_, _) => EndDrag();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ValueProperty || change.Property == RotationAngleProperty)
        {
            UpdateAngle();
        }

        if (change.Property == MinimumProperty ||
            change.Property == MaximumProperty ||
            change.Property == TickFrequencyProperty)
        {
            UpdateScale();
        }

        if (change.Property == IsEnabledProperty && !IsEnabled)
        {
            EndDrag();
        }
    }

    private void UpdateAngle()
    {
        // Example: range 0..100 with Value 25 gives percent 0.25 and angle -135 + 67.5 = -67.5; an
        // empty or inverted range gives -135.
        double percent = Maximum > Minimum ? (Value - Minimum) / (Maximum - Minimum) : 0;
        double angle = double.IsFinite(RotationAngle)
            ? RotationAngle
            : -135 + 270 * Math.Clamp(percent, 0, 1);

        SetCurrentValue(IndicatorAngleProperty, angle);
    }

    private void UpdateScale()
    {
        UpdateAngle();
        var geometry = new StreamGeometry();
        using var context = geometry.Open();

        // Ticks run between radii 46 and 51 around the point (56, 56).
        const double center = 56;
        const double tickStartRadius = 46, tickEndRadius = 51;
        // Example: range 0..10 with TickFrequency 0.5 gives 20 segments; a non-positive frequency
        // falls back to 14; the count is held to 2..28, drawing segments + 1 ticks.
        double rawSegments = TickFrequency > 0 ? (Maximum - Minimum) / TickFrequency : 14;
        int segments = (int)Math.Clamp(Math.Ceiling(rawSegments), 2, 28);

        for (int index = 0; index <= segments; index++)
        {
            // Zero points straight up and angles grow clockwise, because Y is subtracted and
            // screen Y grows downward.
            double radians = (-135 + 270d * index / segments) * Math.PI / 180;

            Point Point(double radius) => new(
                center + radius * Math.Sin(radians),
                center - radius * Math.Cos(radians));

            // The ends, and the midpoint when the segment count is even, are major ticks that
            // start 2 units further in.
            bool majorTick = index == 0 || index == segments || index * 2 == segments;
            context.BeginFigure(Point(majorTick ? tickStartRadius : tickStartRadius + 2), false);
            context.LineTo(Point(tickEndRadius));
            context.EndFigure(false);
        }

        SetCurrentValue(ScaleGeometryProperty, geometry);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (!IsEffectivelyEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Focus();
        _dragOrigin = e.GetPosition(this);
        _dragValue = Value;
        _dragPointer = e.Pointer;
        // Capture keeps move events arriving after the pointer leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (!ReferenceEquals(_dragPointer, e.Pointer))
        {
            return;
        }

        Point position = e.GetPosition(this);
        // Upward or rightward movement raises the value; with SmallChange 1, dragging 12 up and 0
        // across adds 2.
        double change = (_dragOrigin.Y - position.Y + position.X - _dragOrigin.X);
        SetDialValue(_dragValue + change * SmallChange / 6);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(_dragPointer, e.Pointer))
        {
            return;
        }

        EndDrag();
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // Capture is already gone here, so only the field needs clearing.
        _dragPointer = null;
        base.OnPointerCaptureLost(e);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // The wheel only acts while focus is inside the dial.
        if (!IsEffectivelyEnabled || !IsKeyboardFocusWithin)
        {
            return;
        }

        SetDialValue(Value + e.Delta.Y * SmallChange);
        e.Handled = true;
    }

    private void EndDrag()
    {
        // The field is cleared before capture is released, so the drag is already over if the
        // release raises a capture-lost event.
        var pointer = _dragPointer;
        _dragPointer = null;
        pointer?.Capture(null);
    }

    internal void SetDialValue(double value)
    {
        if (!IsEffectivelyEnabled || !double.IsFinite(value))
        {
            return;
        }

        value = Math.Clamp(value, Minimum, Maximum);
        if (IsSnapToTickEnabled && TickFrequency > 0)
        {
            // Example: Minimum 0, TickFrequency 5, value 12.5 gives 2.5 steps, rounded away from
            // zero to 3, so 15.
            value = Minimum + Math.Round((value - Minimum) / TickFrequency,
                MidpointRounding.AwayFromZero) * TickFrequency;
        }

        // Snapping can overshoot: range 0..13, frequency 5, value 13 snaps to 15 and is clamped
        // back to 13.
        SetCurrentValue(ValueProperty, Math.Clamp(value, Minimum, Maximum));
    }
}
