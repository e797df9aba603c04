/*
 * Turns a bound absolute URI string into a Bitmap. It reads file URIs from their local path and
 * avares URIs through AssetLoader.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Globalization;
using System.IO;

namespace ValsaNia.Mac.Controls.ValueConverters;

public class UrlToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that does not parse as an absolute URI, null included, yields null.
        if (!Uri.TryCreate(value?.ToString(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        try
        {
            if (uri.IsFile)
            {
                return new Bitmap(uri.LocalPath);
            }

            if (uri.Scheme == "avares")
            {
                using var stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // IO and argument failures, such as a missing file, yield null instead of surfacing
            // through the binding.
            return null;
        }

        // Other schemes, such as http, return UnsetValue rather than null.
        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
