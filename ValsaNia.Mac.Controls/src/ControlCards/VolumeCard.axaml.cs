/*
 * Defines a volume card control that only loads its markup, plus a one-way converter that passes a
 * decibel double to VolumeArcMath.VolumeArc; reverse conversion throws.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ValsaNia.Mac.Controls.ControlCards;

public partial class VolumeCard : UserControl
{
    public VolumeCard()
    {
        InitializeComponent();
    }
}

public sealed class VolumeArcConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any non-double value, including null, returns DoNothing, so the binding leaves its
        // target unchanged.
        if (value is not double decibels)
        {
            return Avalonia.Data.BindingOperations.DoNothing;
        }

        return VolumeArcMath.VolumeArc(decibels);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
