using System.Globalization;
using Avalonia.Data.Converters;

namespace ValsaNia.Mac.Controls.ValueConverters;

// Avalonia twins of the WPF visibility converters the views name: in Avalonia visibility is the
// bool IsVisible, so these return bools.

/// <summary>True shows the element; anything else hides it.</summary>
public class BooleanToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true;
}

/// <summary>True hides the element; anything else shows it.</summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>A non-empty string shows the element; null or "" hides it.</summary>
public class StringToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is string { Length: > 0 };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
