using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

public partial class VolumeKnob : UserControl
{
    /// <summary>Start of the dial, in degrees clockwise from the positive x axis (lower left).</summary>
    private const double StartAngleDegrees = 135;

    /// <summary>270 degree sweep of the dial.</summary>
    private const double SweepDegrees = 270;

    public static readonly StyledProperty<double> VolumeDbProperty =
        AvaloniaProperty.Register<VolumeKnob, double>(nameof(VolumeDb), -80.0);

    public static readonly StyledProperty<double> MinDbProperty =
        AvaloniaProperty.Register<VolumeKnob, double>(nameof(MinDb), -80.0);

    public static readonly StyledProperty<double> MaxDbProperty =
        AvaloniaProperty.Register<VolumeKnob, double>(nameof(MaxDb), 0.0);

    public static readonly StyledProperty<double?> MaxVolumeDbProperty =
        AvaloniaProperty.Register<VolumeKnob, double?>(nameof(MaxVolumeDb));

    public static readonly StyledProperty<bool> EnabledProperty =
        AvaloniaProperty.Register<VolumeKnob, bool>(nameof(Enabled), true);

    public static readonly StyledProperty<ICommand?> VolumeUpCommandProperty =
        AvaloniaProperty.Register<VolumeKnob, ICommand?>(nameof(VolumeUpCommand));

    public static readonly StyledProperty<ICommand?> VolumeDownCommandProperty =
        AvaloniaProperty.Register<VolumeKnob, ICommand?>(nameof(VolumeDownCommand));

    /// <summary>Current volume in dB, relative to 0 dB reference.</summary>
    public double VolumeDb
    {
        get => GetValue(VolumeDbProperty);
        set => SetValue(VolumeDbProperty, value);
    }

    /// <summary>Bottom of the dial, 0% arc fill. Default -80 dB.</summary>
    public double MinDb
    {
        get => GetValue(MinDbProperty);
        set => SetValue(MinDbProperty, value);
    }

    /// <summary>Top of the dial, 100% arc fill. Default 0 dB.</summary>
    public double MaxDb
    {
        get => GetValue(MaxDbProperty);
        set => SetValue(MaxDbProperty, value);
    }

    /// <summary>
    /// User-configured volume ceiling. While null the marker stays hidden and
    /// the arc never switches to the limit colour. The arc turns to the error
    /// colour when VolumeDb reaches it.
    /// </summary>
    public double? MaxVolumeDb
    {
        get => GetValue(MaxVolumeDbProperty);
        set => SetValue(MaxVolumeDbProperty, value);
    }

    /// <summary>When false, the dial is greyed out and its buttons are disabled.</summary>
    public bool Enabled
    {
        get => GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }

    /// <summary>Executed by the upper half of the dial.</summary>
    public ICommand? VolumeUpCommand
    {
        get => GetValue(VolumeUpCommandProperty);
        set => SetValue(VolumeUpCommandProperty, value);
    }

    /// <summary>Executed by the lower half of the dial.</summary>
    public ICommand? VolumeDownCommand
    {
        get => GetValue(VolumeDownCommandProperty);
        set => SetValue(VolumeDownCommandProperty, value);
    }

    public VolumeKnob()
    {
        InitializeComponent();
        UpdateDisplay();
        // Resource lookups can fail before attachment, so the display is rebuilt once the control
        // joins the visual tree.
        AttachedToVisualTree += (_, _) => UpdateDisplay();
        // Brushes and effects are looked up once per update, so a theme switch needs a fresh
        // lookup.
        ActualThemeVariantChanged += (_, _) => UpdateDisplay();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == VolumeDbProperty ||
            change.Property == MinDbProperty ||
            change.Property == MaxDbProperty ||
            change.Property == MaxVolumeDbProperty ||
            change.Property == EnabledProperty)
        {
            UpdateDisplay();
        }
    }

    /// <summary>Maps a dB value to a 0..1 fill fraction across the range.</summary>
    internal double DbToFraction(double value)
    {
        var range = MaxDb - MinDb;
        // A zero, negative or NaN range and a NaN or infinite value all map to 0, so the arc stays
        // hidden instead of dividing by zero.
        if (!(range > 0) || !double.IsFinite(value))
        {
            return 0;
        }

        // With the default range -80..0 dB, -20 dB gives (-20 + 80) / 80 = 0.75.
        return Math.Clamp((value - MinDb) / range, 0, 1);
    }

    /// <summary>
    /// Rebuilds the arc, the ceiling marker, and the limit colouring from the
    /// dB properties. Also re-run on attach and on theme change so the brushes
    /// and effects resolve against the current theme.
    /// </summary>
    private void UpdateDisplay()
    {
        // Returns early when the named parts are not yet created.
        if (VolumeArcPath is null)
        {
            return;
        }

        // The whole control is dimmed, including the dial face and track, not only the buttons.
        Opacity = Enabled ? 1.0 : 0.4;

        var fraction = DbToFraction(VolumeDb);
        // A zero-length arc is hidden because an arc whose end equals its start draws nothing
        // useful; at fraction 0 only the track shows.
        VolumeArcPath.IsVisible = fraction > 0;
        var stream = new StreamGeometry();
        using (var ctx = stream.Open())
        {
            ctx.BeginFigure(PointOnArc(0), isFilled: false);
            // ArcTo needs the large-arc flag once the filled sweep passes 180 degrees, e.g.
            // fraction 0.75 gives 202.5 degrees; without it the renderer takes the short way
            // round.
            ctx.ArcTo(PointOnArc(fraction), new Size(60, 60), 0,
                isLargeArc: fraction * SweepDegrees > 180,
                sweepDirection: SweepDirection.Clockwise);
            ctx.EndFigure(isClosed: false);
        }
        VolumeArcPath.Data = stream;

        // The marker is hidden at fraction 0, which covers a ceiling at or below MinDb, but its
        // position is still set so it is placed correctly once shown.
        MaxVolumeMarker.IsVisible = MaxVolumeDb is not null && DbToFraction(MaxVolumeDb.Value) > 0;
        if (MaxVolumeDb is not null)
        {
            var marker = PointOnArc(DbToFraction(MaxVolumeDb.Value));
            // The marker is 8 px wide, so subtracting 4 centres it on the arc point.
            Canvas.SetLeft(MaxVolumeMarker, marker.X - 4);
            Canvas.SetTop(MaxVolumeMarker, marker.Y - 4);
        }

        // The limit check compares raw dB, not clamped fractions, so it still fires when both
        // values lie above MaxDb.
        var atLimit = MaxVolumeDb is not null && VolumeDb >= MaxVolumeDb.Value;
        VolumeArcPath.Stroke = FindBrush(atLimit ? "ErrorBrush" : "DialIndicatorBrush");
        // A missing effect resource leaves the arc with no glow rather than failing.
        VolumeArcPath.Effect = this.TryFindResource(
            atLimit ? "DialLimitGlowEffect" : "DialIndicatorGlowEffect",
            ActualThemeVariant,
            out var glow)
            ? glow as IEffect
            : null;
        MaxVolumeMarker.Fill = FindBrush(atLimit ? "ErrorBrush" : "TextSecondaryBrush");
    }

    private IBrush? FindBrush(string name)
    {
        return this.TryFindResource(name, ActualThemeVariant, out var resource) ? resource as IBrush : null;
    }

    /// <summary>65 px centre, 60 px radius circle within the 130 px canvas.</summary>
    private static Point PointOnArc(double fraction)
    {
        // Angles grow clockwise because screen y points down; fraction 0 is 135 degrees (lower
        // left) and fraction 1 is 405 degrees (lower right), e.g. (22.57, 107.43) and (107.43,
        // 107.43).
        var angle = (StartAngleDegrees + SweepDegrees * fraction) * Math.PI / 180;
        return new Point(65 + 60 * Math.Cos(angle), 65 + 60 * Math.Sin(angle));
    }
}
