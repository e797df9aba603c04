using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ValsaNia.Contracts;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Mac.Controls.General;

/// <summary>
/// Async loader for remote or local images.
/// </summary>
/// <remarks>
/// Stateless and shared via a single <see cref="HttpClient"/> — pass it any
/// image URI and get back an Avalonia <see cref="IImage"/>.
/// </remarks>
public static class RemoteImageLoader
{
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        // A static HttpClient is the right pattern here — HttpClient is expensive
        // to construct per call and is thread-safe for concurrent requests.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValsaNia/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("image/*");

        return client;
    }

    /// <summary>
    /// Reads the image at <paramref name="uri"/> and returns it as an
    /// Avalonia <see cref="IImage"/>. Returns <c>null</c> if the read or
    /// decode fails.
    /// </summary>
    /// <param name="uri">Absolute HTTP(S) or file URI.</param>
    /// <param name="logger">Optional logger for the rare failure path.</param>
    public static async Task<IImage?> LoadAsync(Uri uri, ILogger? logger = null)
    {
        try
        {
            byte[] bytes;
            // File URIs are read from disk using LocalPath; every other scheme goes through the
            // shared HTTP client and is bound by its 15 second timeout.
            if (uri.IsFile)
                bytes = await File.ReadAllBytesAsync(uri.LocalPath).ConfigureAwait(false);
            else
                bytes = await Client.GetByteArrayAsync(uri).ConfigureAwait(false);

            // Decoding takes place from a finished byte array, so a stalled download fails on the
            // read and is not left hanging inside the Bitmap constructor.
            using var stream = new MemoryStream(bytes, false);
            return new Bitmap(stream);
        }
        catch (Exception e)
        {
            logger?.LogWarning(e, "Failed to load image from {Uri}", uri);
            return null;
        }
    }

    /// <summary>
    /// Tries each candidate in order and returns the first that decodes at
    /// least one usable image. Returns <c>null</c> if all candidates fail.
    /// </summary>
    /// <param name="primaryUri">The first candidate to try.</param>
    /// <param name="fallbackUris">Subsequent candidates, tried in order.</param>
    /// <param name="logger">Optional logger for the rare failure path.</param>
    public static async Task<IImage?> LoadAsync(
        Uri primaryUri,
        IEnumerable<Uri> fallbackUris,
        ILogger? logger = null)
    {
        // The primary URI is always tried first. If fallbackUris is empty, this method behaves
        // like the single-URI overload, and each failed candidate is logged before the next one is
        // tried.
        foreach (var uri in new[] { primaryUri }.Concat(fallbackUris))
        {
            var image = await LoadAsync(uri, logger).ConfigureAwait(false);
            if (image is not null)
                return image;
        }
        return null;
    }

}
