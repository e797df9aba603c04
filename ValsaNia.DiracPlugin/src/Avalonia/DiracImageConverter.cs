/*
 * Turns ImageData values carrying base64 text into Avalonia bitmaps for one-way bindings. It keeps
 * one bitmap per ImageData instance in a weak table, so the cache entry lives only as long as that
 * instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.DiracPlugin.Avalonia;

public sealed class DiracImageConverter : IValueConverter
{
    private readonly ConditionalWeakTable<ImageData, Bitmap> _images = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ImageData image)
        {
            return null;
        }
        try
        {
            // Decoding runs once per instance. Bad base64 or image bytes throw, and the exception
            // is turned into null below.
            return _images.GetValue(image, static data => new Bitmap(new MemoryStream(System.Convert.FromBase64String(data.Base64))));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
