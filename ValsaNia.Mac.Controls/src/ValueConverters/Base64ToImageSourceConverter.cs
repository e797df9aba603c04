using System.Globalization;
using Avalonia.Data.Converters;
using ValsaNia.Mac.Controls.General;

namespace ValsaNia.Mac.Controls.ValueConverters;

/// <summary>
/// Decodes base64 image data (a device's saved product image) into a bitmap; blank or undecodable
/// data gives no image.
/// </summary>
public class Base64ToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string data ? ImageUtilities.DecodeBase64(data) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
