/*
 * Picks one of two styled properties for a bound value, TrueColor for a boolean true and
 * FalseColor for anything else, including null or non-boolean input. Deriving from AvaloniaObject
 * lets both properties be set or bound in markup.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace ValsaNia.Mac.Controls.ValueConverters;

public class BoolToColorConverter : AvaloniaObject, IValueConverter
{
    public static readonly StyledProperty<object?> TrueColorProperty =
        AvaloniaProperty.Register<BoolToColorConverter, object?>(nameof(TrueColor));

    public static readonly StyledProperty<object?> FalseColorProperty =
        AvaloniaProperty.Register<BoolToColorConverter, object?>(nameof(FalseColor));

    public object? TrueColor
    {
        get => GetValue(TrueColorProperty);
        set => SetValue(TrueColorProperty, value);
    }

    public object? FalseColor
    {
        get => GetValue(FalseColorProperty);
        set => SetValue(FalseColorProperty, value);
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var resolvedValue = value is bool isTrue && isTrue ? TrueColor : FalseColor;
        // A string that Color.TryParse accepts, such as "#FF0000" or "Red", becomes a new
        // SolidColorBrush. Any other value, such as a brush or an unparseable string, is returned
        // unchanged.
        if (resolvedValue is string colorText && Color.TryParse(colorText, out var color))
        {
            return new SolidColorBrush(color);
        }

        return resolvedValue;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
