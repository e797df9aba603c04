using System.Globalization;
using System.Windows.Data;

namespace ValsaNia.Features.Theming;

/// <summary>
/// Multi-binding converter that yields true when the first two bound values are equal.
/// </summary>
public class EqualityConverter : IMultiValueConverter
{
    // Takes two values from the binding and returns true if they are equal
    public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
    {
        // With fewer than two values there is nothing to compare, so the result is false rather
        // than an exception.
        if (values.Length < 2)
        {
            return false;
        }

        // Object.Equals treats two nulls as equal and uses the type's own Equals otherwise.
        return Equals(values[0], values[1]);
    }

    // Not needed for one-way binding
    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }
}
