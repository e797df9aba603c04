/*
 * Multi-binding converter that yields true only when at least two values are bound and the first
 * two are equal by object.Equals; later values are ignored.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValsaNia.Mac.Controls.Theming;

public sealed class EqualityConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.Count >= 2 && Equals(values[0], values[1]);
}
