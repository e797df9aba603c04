/*
 * Gets product images from two sources, a catalog URL download and a local file picker. Both send
 * their stream to ImportAsync, which buffers at most 12 MB and then passes the bytes to
 * ProductImageCodec.Import on the thread pool, returning that string. The service owns the
 * HttpClient and disposes it with itself.
 */
using Avalonia.Platform.Storage;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Mac.Controls.Settings;

namespace ValsaNia.Desktop.Settings;

/// <summary>Downloads catalog artwork and imports local image files.</summary>
internal sealed class DeviceArtworkService(IProductInformationCatalog catalog, HttpClient http) : IDisposable
{
	public void Dispose() => http.Dispose();
	/// <summary>Gets whether a brand/model image URL exists; URL syntax is checked before transfer.</summary>
	public bool HasCatalogImage(string brand, string model) => CatalogUri(brand, model) is not null;
	/// <summary>Downloads model image bytes and returns its identity.</summary>
	public async Task<string?> DownloadAsync(string brand, string model, CancellationToken token)
	{
		if (CatalogUri(brand, model) is not { } uri) return null;
		// The linked source ends the download when the caller cancels or after 12 seconds,
		// whichever comes first.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(12));
		// The body is streamed after the headers arrive, and a non-success status throws before
		// any bytes are read.
		using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token); response.EnsureSuccessStatusCode();
		await using var source = await response.Content.ReadAsStreamAsync(timeout.Token); return await ImportAsync(source, timeout.Token);
	}
	/// <summary>Chooses a supported image, keeps it in memory, and returns its identity.</summary>
	public static async Task<string?> SelectAsync(IStorageProvider storage, CancellationToken token)
	{
		var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Select Product Image", FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"] }] });
		// A cancelled picker yields no file and returns null.
		using var file = files.FirstOrDefault(); if (file is null) return null;
		await using var source = await file.OpenReadAsync(); return await ImportAsync(source, token);
	}
	/// <summary>
	/// Accepts only absolute https URLs; a missing product or image URL fails TryCreate and gives
	/// null.
	/// </summary>
	private Uri? CatalogUri(string brand, string model) => Uri.TryCreate(catalog.FindProductInformation(brand, model)?.ProductImageUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
	private static async Task<string> ImportAsync(Stream source, CancellationToken token)
	{
		using var buffer = new MemoryStream(); var chunk = new byte[8192]; int count;
		while ((count = await source.ReadAsync(chunk, token)) != 0)
		{
			// Checked before writing, so the buffer never grows past 12 MB: with 12 MB minus 100
			// bytes buffered, the next 8192-byte chunk throws.
			if (buffer.Length + count > 12 * 1024 * 1024) throw new InvalidDataException("Choose an image smaller than 12 MB.");
			buffer.Write(chunk, 0, count);
		}
		// Decoding runs on the thread pool so it does not block the caller's thread.
		return await Task.Run(() => ProductImageCodec.Import(buffer.ToArray()), token);
	}
}
