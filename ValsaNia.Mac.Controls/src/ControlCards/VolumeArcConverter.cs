/*
 * Turns a volume card state into an open arc centred at (70,70) with radius 61, which sweeps
 * clockwise over a 270-degree track in proportion to where the volume lies between its minimum and
 * maximum decibels.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ValsaNia.Presentation.ControlCards;

namespace ValsaNia.Mac.Controls.ControlCards;

public sealed class VolumeArcConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not VolumeCardState state || state.VolumeDb is not double volumeDb || state.MaxDb <= state.MinDb) return null;
        var fraction = Math.Clamp((volumeDb - state.MinDb) / (state.MaxDb - state.MinDb), 0, 1);
        // Zero volume on the scale yields no geometry instead of a zero-length arc.
        if (fraction <= 0) return null;
        // The track starts at 135 degrees, lower left with y pointing down, which matches the
        // start point below; a fraction of 0.5 gives 270 degrees, the top of the circle.
        var angle = (135 + 270 * fraction) * Math.PI / 180;
        var end = new Point(70 + 61 * Math.Cos(angle), 70 + 61 * Math.Sin(angle));
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        context.BeginFigure(new Point(70 - 61 / Math.Sqrt(2), 70 + 61 / Math.Sqrt(2)), false);
        // The large-arc flag turns on once the sweep of 270 times the fraction passes 180 degrees.
        context.ArcTo(end, new Size(61, 61), 0, fraction > 0.6666666666666666, SweepDirection.Clockwise);
        context.EndFigure(false);
        return geometry;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
