using Avalonia;
using Avalonia.Media.Imaging;

namespace ValsaNia.Desktop.Settings;

/// <summary>
/// Turns an image file into the product image kept with a saved device: a PNG of at most 512
/// pixels on its longer side, as Base64 text.
/// </summary>
internal static class ProductImageCodec
{
    private const int MaximumSide = 512;

    public static string Import(byte[] data)
    {
        Bitmap bitmap;
        try { bitmap = new Bitmap(new MemoryStream(data)); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            throw new InvalidDataException("This image could not be read. Choose a PNG, JPEG, BMP, GIF or WebP file.", error);
        }
        using (bitmap)
        {
            var size = bitmap.PixelSize;
            var scale = Math.Min(1.0, (double)MaximumSide / Math.Max(size.Width, size.Height));
            using var output = new MemoryStream();
            if (scale < 1)
            {
                using var scaled = bitmap.CreateScaledBitmap(new PixelSize(Math.Max(1, (int)(size.Width * scale)), Math.Max(1, (int)(size.Height * scale))));
                scaled.Save(output);
            }
            else bitmap.Save(output);
            return Convert.ToBase64String(output.ToArray());
        }
    }
}
