using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Contracts.Utilities;

/// <summary>
/// Bitmap helpers of the WPF program: colour inversion for themed icons, downloads of album art and product
/// images, and PNG/base64 conversion for stored icons. Downloads and conversions return null on failure.
/// </summary>
public static class ImageHelper
{
    /// <summary>
    /// One client serves every download in this class; no timeout is set here, so the HttpClient
    /// default applies.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Returns null for a null source. The result is frozen, so threads other than the creating one
    /// can read it.
    /// </summary>
    public static BitmapSource? CreateInvertedImage(this BitmapSource? source)
    {
        if (source is null)
            return null;

        // Bgra32 gives four bytes per pixel in B, G, R, A order, which the loop relies on; e.g.
        // 100 pixels wide gives a stride of 400.
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);

        // Colour channels are inverted; alpha (every fourth byte) is kept.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = (byte)(255 - pixels[i]);
            pixels[i + 1] = (byte)(255 - pixels[i + 1]);
            pixels[i + 2] = (byte)(255 - pixels[i + 2]);
        }

        var inverted = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        inverted.Freeze();
        return inverted;
    }

    public static async Task<BitmapImage?> DownloadImageAsync(string url) =>
        (await DownloadImageWithBase64Async(url)).Image;

    /// <summary>
    /// Any failure yields (null, null). Decoding runs before the base64 step, so bytes that are not
    /// an image lose both values.
    /// </summary>
    public static async Task<(BitmapImage? Image, string? Base64)> DownloadImageWithBase64Async(string url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            return (Decode(bytes), Convert.ToBase64String(bytes));
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    public static string? ConvertBitmapSourceToBase64(BitmapSource? source)
    {
        if (source is null)
            return null;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// With OnLoad the stream is read fully during EndInit, so the image no longer needs it.
    /// </summary>
    private static BitmapImage Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
