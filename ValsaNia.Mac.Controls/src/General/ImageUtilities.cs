/*
 * Decodes base64 text into a bitmap, makes a colour-inverted copy of an image, and picks a
 * background brush from an image's corners. Invert and BackgroundFor both move pixels into
 * SkiaSharp by saving the Avalonia bitmap as PNG in memory and decoding it with SKBitmap. Invert
 * first rasterises any image that is not a Bitmap through RenderImage, while BackgroundFor returns
 * a transparent brush for such images.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace ValsaNia.Mac.Controls.General;

public static class ImageUtilities
{
    /// <summary>
    /// Returns null for blank input, malformed base64, or image data whose decoding throws one of
    /// the caught exception types; any other exception propagates.
    /// </summary>
    public static Bitmap? DecodeBase64(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(value));
            return new Bitmap(stream);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    public static IImage Invert(this IImage image)
    {
        // A non-bitmap image is drawn into a temporary render target, which is disposed when the
        // method returns; a Bitmap that is passed in stays owned by the caller.
        using var renderedImage = image is Bitmap ? null : RenderImage(image);
        var bitmap = image as Bitmap ?? renderedImage!;
        using var output = new MemoryStream();
        bitmap.Save(output, PngBitmapEncoderOptions.Default);
        using var sourceBitmap = SKBitmap.Decode(output.ToArray());
        if (sourceBitmap is null) return image;
        // Each colour row negates its channel and adds the last column, so with channels in 0–1 a
        // red of 0.2 becomes 0.8; the alpha row passes alpha through.
        using var filter = SKColorFilter.CreateColorMatrix(new float[]
        {
            -1f, 0f, 0f, 0f, 1f,
            0f, -1f, 0f, 0f, 1f,
            0f, 0f, -1f, 0f, 1f,
            0f, 0f, 0f, 1f, 0f
        });
        using var invertedBitmap = new SKBitmap(sourceBitmap.Width, sourceBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(invertedBitmap))
        using (var paint = new SKPaint { ColorFilter = filter, BlendMode = SKBlendMode.Src })
            canvas.DrawBitmap(sourceBitmap, 0, 0, paint);
        return new Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul,
            invertedBitmap.GetPixels(), bitmap.PixelSize, bitmap.Dpi, invertedBitmap.RowBytes);
    }

    public static IBrush BackgroundFor(IImage image)
    {
        if (image is not Bitmap bitmap) return Brushes.Transparent;
        using var output = new MemoryStream();
        bitmap.Save(output, PngBitmapEncoderOptions.Default);
        using var sourceBitmap = SKBitmap.Decode(output.ToArray());
        if (sourceBitmap is null || sourceBitmap.Width == 0 || sourceBitmap.Height == 0) return Brushes.Transparent;
        var pixels = new[]
        {
            sourceBitmap.GetPixel(0, 0),
            sourceBitmap.GetPixel(sourceBitmap.Width - 1, 0),
            sourceBitmap.GetPixel(0, sourceBitmap.Height - 1),
            sourceBitmap.GetPixel(sourceBitmap.Width - 1, sourceBitmap.Height - 1)
        };
        // Averages the four corner pixels channel by channel and truncates, so corners white,
        // white, black, black give 127.5, stored as 127; a one-pixel image reads the same pixel
        // four times.
        var red = (byte)pixels.Average(pixel => pixel.Red);
        var green = (byte)pixels.Average(pixel => pixel.Green);
        var blue = (byte)pixels.Average(pixel => pixel.Blue);
        var alpha = (byte)pixels.Average(pixel => pixel.Alpha);
        return new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
    }

    private static RenderTargetBitmap RenderImage(IImage image)
    {
        // Sizes round up and never fall below one pixel, so a 10.2 × 0 image renders into an 11 ×
        // 1 target.
        var width = Math.Max(1, (int)Math.Ceiling(image.Size.Width));
        var height = Math.Max(1, (int)Math.Ceiling(image.Size.Height));
        var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
        using var context = bitmap.CreateDrawingContext();
        context.DrawImage(image, new Rect(0, 0, width, height));
        return bitmap;
    }
}
