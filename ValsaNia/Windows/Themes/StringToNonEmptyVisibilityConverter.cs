using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValsaNia.Themes;

/// <summary>
/// Shows an element only while the bound text is not empty.
/// </summary>
public class StringToNonEmptyVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
