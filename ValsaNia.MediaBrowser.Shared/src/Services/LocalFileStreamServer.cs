/*
 * Runs a small HTTP/1.1 server on a TCP port chosen by the OS and hands out hard-to-guess URLs for
 * local audio files and for M3U8 playlists of them. The Create methods check that the files exist,
 * start the listener on first use, pick the local address that routes to the target device, and
 * register random tokens in shared dictionaries. The accept loop then serves each connection on
 * its own task, looking up the token taken from the request path. Files without a session keep one
 * token per path, while session-bound files and playlists get fresh tokens and need a lease from
 * the playback registry when requested. Dispose cancels the loop and stops the listener.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Serves browsed local files to UPnP renderers with normal HTTP Range support.
/// </summary>
internal sealed class LocalFileStreamServer : IDisposable
{
    /// <summary>
    /// Token to file entry; this is what a /media request resolves against, whether or not the
    /// entry belongs to a session.
    /// </summary>
    private readonly ConcurrentDictionary<string, StreamedFile> _filesByToken = new();
    /// <summary>
    /// Reverse lookup used only for entries without a session, so repeated requests for the same
    /// path reuse one token and one URL.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _tokensByFile = new(FileBrowserService.PathComparer);
    private readonly ConcurrentDictionary<string, StreamedPlaylist> _playlistsByToken = new();
    private readonly object _startLock = new();
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Optional; when it is null, any resource created with a session id is answered with 410 Gone.
    /// </summary>
    private readonly IValsaNiaStreamPlaybackSessions? _playbackRegistry;
    /// <summary>
    /// Created lazily by EnsureStarted; its port is read back for every URL, so URLs can only be
    /// built after startup.
    /// </summary>
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private bool _disposed;

    /// <summary>
    /// Session-based resources only work when a registry is supplied here.
    /// </summary>
    public LocalFileStreamServer(IValsaNiaStreamPlaybackSessions? playbackRegistry = null)
    {
        _playbackRegistry = playbackRegistry;
    }

    /// <summary>
    /// Produces a session-free URL; calling it twice for the same file yields the same token.
    /// </summary>
    public async Task<Uri> CreateStreamUriAsync(string filePath, string targetHost, CancellationToken cancellationToken)
    {
        LocalFileStreamResource resource = await CreateStreamResourceAsync(filePath, targetHost, null, cancellationToken)
            .ConfigureAwait(false);
        return resource.StreamUri;
    }

    /// <summary>
    /// Each call registers a new token tied to the session, so the URL stays valid only while the
    /// registry grants leases for that session.
    /// </summary>
    internal Task<LocalFileStreamResource> CreateSessionStreamResourceAsync(string filePath,
        string targetHost, Guid sessionId, CancellationToken cancellationToken)
    {
        return CreateStreamResourceAsync(filePath, targetHost, sessionId, cancellationToken);
    }

    private async Task<LocalFileStreamResource> CreateStreamResourceAsync(string filePath,
        string targetHost, Guid? sessionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetHost);

        // Normalising first makes the reuse lookup in CreateFileUri match equal paths written
        // differently.
        string fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Local media file not found.", fullPath);

        // Starting before address resolution guarantees the listener port exists when
        // CreateFileUri builds the origin.
        EnsureStarted();
        IPAddress localAddress = await ResolveLocalAddressForTargetAsync(targetHost, cancellationToken)
            .ConfigureAwait(false);
        return new LocalFileStreamResource(fullPath, CreateFileUri(fullPath, localAddress, sessionId));
    }

    public async Task<Uri> CreatePlaylistUriAsync(IReadOnlyList<string> filePaths, string playlistName,
        string targetHost, CancellationToken cancellationToken)
    {
        LocalFilePlaylistResource resource = await CreatePlaylistResourceAsync(
            filePaths, playlistName, targetHost, null, cancellationToken).ConfigureAwait(false);
        return resource.PlaylistUri;
    }

    internal Task<LocalFilePlaylistResource> CreateSessionPlaylistResourceAsync(
        IReadOnlyList<string> filePaths, string playlistName, string targetHost, Guid sessionId,
        CancellationToken cancellationToken)
    {
        return CreatePlaylistResourceAsync(filePaths, playlistName, targetHost, sessionId, cancellationToken);
    }

    private async Task<LocalFilePlaylistResource> CreatePlaylistResourceAsync(
        IReadOnlyList<string> filePaths, string playlistName, string targetHost, Guid? sessionId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(playlistName);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetHost);
        // An empty list is rejected because the playlist body would hold only its header.
        if (filePaths.Count == 0)
            throw new ArgumentException("A playlist requires at least one file.", nameof(filePaths));

        List<string> fullPaths = filePaths.Select(Path.GetFullPath).ToList();
        // Every path is checked before anything is registered, so a missing file leaves no partial
        // playlist behind.
        if (fullPaths.FirstOrDefault(path => !File.Exists(path)) is { } missingPath)
            throw new FileNotFoundException("Local media file not found.", missingPath);

        EnsureStarted();
        IPAddress localAddress = await ResolveLocalAddressForTargetAsync(targetHost, cancellationToken)
            .ConfigureAwait(false);
        // The same URI goes both into the returned resources and into the playlist body, so
        // callers see exactly what the renderer will fetch.
        var resources = new List<LocalFileStreamResource>(fullPaths.Count);
        var tracks = new List<StreamedPlaylistTrack>(fullPaths.Count);
        foreach (string fullPath in fullPaths)
        {
            Uri uri = CreateFileUri(fullPath, localAddress, sessionId);
            resources.Add(new LocalFileStreamResource(fullPath, uri));
            tracks.Add(new StreamedPlaylistTrack(Path.GetFileNameWithoutExtension(fullPath), uri));
        }

        string token = CreateToken();
        // Playlist tokens are always fresh, even when no session is given.
        _playlistsByToken[token] = new StreamedPlaylist(tracks, sessionId);
        // The name is only cosmetic in the URL; routing uses the token segment alone.
        string escapedName = Uri.EscapeDataString(playlistName + ".m3u8");
        var playlistUri = new Uri($"{GetServerOrigin(localAddress)}/playlist/{token}/{escapedName}");
        return new LocalFilePlaylistResource(playlistUri, resources);
    }

    /// <summary>
    /// Double-checked start: the unlocked test skips the lock once running, and the test inside the
    /// lock stops two callers from both creating a listener.
    /// </summary>
    private void EnsureStarted()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_listener is not null)
            return;

        lock (_startLock)
        {
            if (_listener is not null)
                return;
            // Port 0 lets the OS pick a free port, and IPAddress.Any accepts connections on every
            // interface, so whichever address the URL uses is reachable.
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
            _acceptLoop = AcceptLoopAsync(_shutdown.Token);
        }
    }

    /// <summary>
    /// Runs until Dispose cancels the token; the filtered catches swallow only the exceptions
    /// caused by that shutdown, so the loop then exits through its condition.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                TcpClient client = await _listener!.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Each client is handled on its own task, so a long file transfer does not block
                // new connections.
                _ = Task.Run(() => HandleClientAsync(client, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        // The reader leaves the stream open, so responses are written straight to the network
        // stream after the headers are read.
        using (client)
        await using (NetworkStream stream = client.GetStream())
        using (var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true))
        {
            string requestLine;
            // A connection closed early yields null, treated as an empty line, which fails the
            // method check below and gets a 405.
            try { requestLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty; }
            catch (IOException) { return; }

            string[] requestParts = requestLine.Split(' ');
            if (requestParts.Length < 2 ||
                (!requestParts[0].Equals("GET", StringComparison.Ordinal) &&
                 !requestParts[0].Equals("HEAD", StringComparison.Ordinal)))
            {
                await WriteErrorAsync(stream, 405, "Method Not Allowed", cancellationToken).ConfigureAwait(false);
                return;
            }

            // Example: "/media/abc/song.mp3?x=1" becomes the segments media, abc and song.mp3.
            string pathPart = requestParts[1].Split('?')[0];
            string[] segments = pathPart.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string? rangeHeader = null;
            string line;
            // Headers are read up to the blank line; only Range is kept and the rest are ignored.
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty))
            {
                const string rangePrefix = "Range:";
                if (line.StartsWith(rangePrefix, StringComparison.OrdinalIgnoreCase))
                    rangeHeader = line[rangePrefix.Length..].Trim();
            }

            LocalFileStreamLease? playbackLease = null;
            // Media needs at least three segments, but only the token in the second is used; the
            // file name part may be anything.
            if (segments.Length >= 1 && segments[0] == "media" && segments.Length >= 3 &&
                _filesByToken.TryGetValue(segments[1], out StreamedFile? streamed) &&
                File.Exists(streamed.FilePath))
            {
                if (streamed.SessionId is { } sessionId)
                {
                    // A null lease, whether refused by the registry or because no registry exists,
                    // means the session no longer accepts requests.
                    LocalFileStreamLease? resourceLease = _playbackRegistry?.AcquireLease(sessionId);
                    if (resourceLease is null)
                    {
                        await WriteErrorAsync(stream, 410, "Gone", cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    playbackLease = resourceLease;
                    _playbackRegistry!.ReportTrackRequested(sessionId, streamed.FilePath);
                }

                try
                {
                    await ServeFileAsync(stream, streamed.FilePath, rangeHeader,
                        requestParts[0] == "HEAD", cancellationToken).ConfigureAwait(false);
                    return;
                }
                finally { playbackLease?.Dispose(); }
            }

            if (segments.Length == 3 && segments[0] == "playlist" &&
                _playlistsByToken.TryGetValue(segments[1], out StreamedPlaylist? playlist) &&
                TryGetPlaylistStartIndex(requestParts[1][(requestParts[1].IndexOf('?') + 1)..],
                    playlist.Tracks.Count, out int startTrackIndex))
            {
                if (playlist.SessionId is { } sessionId)
                {
                    LocalFileStreamLease? resourceLease = _playbackRegistry?.AcquireLease(sessionId);
                    if (resourceLease is null)
                    {
                        await WriteErrorAsync(stream, 410, "Gone", cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    playbackLease = resourceLease;
                    _playbackRegistry!.ReportPlaylistRequested(sessionId, startTrackIndex);
                }

                try
                {
                    await ServePlaylistAsync(stream, CreatePlaylistContent(playlist.Tracks, startTrackIndex),
                        requestParts[0] == "HEAD", cancellationToken).ConfigureAwait(false);
                    return;
                }
                finally { playbackLease?.Dispose(); }
            }

            // Unknown tokens, missing files, other paths and invalid start values all end here.
            await WriteErrorAsync(stream, 404, "Not Found", cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task ServeFileAsync(Stream output, string filePath, string? rangeHeader,
        bool headOnly, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file during streaming, and the same file can
        // be served to several requests at once.
        await using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        (long start, long end, bool usingRange) = ParseRange(rangeHeader, file.Length);
        // For an empty file ParseRange returns 0 and -1, giving a Content-Length of 0.
        long contentLength = end - start + 1;
        string status = usingRange ? "206 Partial Content" : "200 OK";

        var header = new StringBuilder()
            .Append("HTTP/1.1 ").Append(status).Append("\r\n")
            .Append("Content-Type: ").Append(GetContentType(filePath)).Append("\r\n")
            .Append("Content-Length: ").Append(contentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n")
            .Append("Accept-Ranges: bytes\r\n")
            .Append("Connection: close\r\n");
        // Example: a 1000-byte file with "bytes=200-" returns 206 with Content-Range "bytes
        // 200-999/1000" and a length of 800.
        if (usingRange)
            header.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/')
                .Append(file.Length).Append("\r\n");
        header.Append("\r\n");
        await output.WriteAsync(Encoding.ASCII.GetBytes(header.ToString()), cancellationToken).ConfigureAwait(false);
        if (headOnly)
            return;

        file.Position = start;
        long remaining = contentLength;
        byte[] buffer = new byte[128 * 1024];
        while (remaining > 0)
        {
            int read = await file.ReadAsync(buffer.AsMemory(0,
                (int)Math.Min(buffer.Length, remaining)), cancellationToken).ConfigureAwait(false);
            // Stops early if the file got shorter after its length was read; the client then gets
            // fewer bytes than announced.
            if (read == 0)
                break;
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            remaining -= read;
        }
    }

    /// <summary>
    /// Returns true with index 0 when no start pair is present; only the first start pair decides.
    /// NumberStyles.None rejects signs and spaces, so "start=-1" or "start=1" on a 1-track list
    /// returns false, and the request gets a 404.
    /// </summary>
    private static bool TryGetPlaylistStartIndex(string query, int trackCount, out int startTrackIndex)
    {
        startTrackIndex = 0;
        if (string.IsNullOrWhiteSpace(query))
            return true;

        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (!parts[0].Equals("start", StringComparison.OrdinalIgnoreCase))
                continue;
            return parts.Length == 2 &&
                int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out startTrackIndex) &&
                startTrackIndex >= 0 && startTrackIndex < trackCount;
        }
        return true;
    }

    private static byte[] CreatePlaylistContent(IReadOnlyList<StreamedPlaylistTrack> tracks, int startTrackIndex)
    {
        var content = new StringBuilder("#EXTM3U\r\n");
        // Tracks before the start index are left out, so "?start=2" on five tracks lists only the
        // last three.
        foreach (StreamedPlaylistTrack track in tracks.Skip(startTrackIndex))
            content.Append("#EXTINF:-1,").Append(track.DisplayName).Append("\r\n")
                .Append(track.StreamUri.AbsoluteUri).Append("\r\n");
        return new UTF8Encoding(false).GetBytes(content.ToString());
    }

    private static async Task ServePlaylistAsync(Stream output, byte[] playlist, bool headOnly,
        CancellationToken cancellationToken)
    {
        // The length is the byte count of the UTF-8 body, not its character count, so names with
        // non-ASCII characters stay correct.
        byte[] headers = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/vnd.apple.mpegurl\r\n" +
            $"Content-Length: {playlist.Length.ToString(CultureInfo.InvariantCulture)}\r\nConnection: close\r\n\r\n");
        await output.WriteAsync(headers, cancellationToken).ConfigureAwait(false);
        if (!headOnly)
            await output.WriteAsync(playlist, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an inclusive byte span plus whether it came from a valid range. Anything unusable,
    /// such as a missing or malformed header, a start past the end or an end before the start,
    /// falls back to the whole file with 200 rather than 416.
    /// </summary>
    internal static (long Start, long End, bool Partial) ParseRange(string? rangeHeader, long fileLength)
    {
        if (fileLength <= 0)
            return (0, -1, false);
        if (string.IsNullOrWhiteSpace(rangeHeader) ||
            !rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            return (0, fileLength - 1, false);

        // Only the first range of a multi-range request is honoured.
        string rangeSpecification = rangeHeader["bytes=".Length..].Split(',')[0].Trim();
        int separator = rangeSpecification.IndexOf('-');
        if (separator < 0)
            return (0, fileLength - 1, false);
        string startText = rangeSpecification[..separator];
        string endText = rangeSpecification[(separator + 1)..];

        long start, end;
        // Suffix form: "bytes=-300" on a 1000-byte file gives 700..999; a suffix longer than the
        // file is capped to the whole file.
        if (startText.Length == 0)
        {
            if (!long.TryParse(endText, out long suffixLength) || suffixLength <= 0)
                return (0, fileLength - 1, false);
            suffixLength = Math.Min(suffixLength, fileLength);
            start = fileLength - suffixLength;
            end = fileLength - 1;
        }
        else
        {
            if (!long.TryParse(startText, out start) || start < 0 || start >= fileLength)
                return (0, fileLength - 1, false);
            // An empty or unreadable end means "to the end"; an end past the file is clamped, so
            // "bytes=900-5000" on 1000 bytes gives 900..999.
            end = long.TryParse(endText, out long parsedEnd)
                ? Math.Min(parsedEnd, fileLength - 1)
                : fileLength - 1;
            if (end < start)
                return (0, fileLength - 1, false);
        }
        return (start, end, true);
    }

    private static async Task<IPAddress> ResolveLocalAddressForTargetAsync(string targetHost,
        CancellationToken cancellationToken)
    {
        // A device saved with its port ("host:port") is resolved by its host.
        if (Uri.TryCreate("http://" + targetHost, UriKind.Absolute, out Uri? target)) targetHost = target.IdnHost;
        // IPv4 is preferred when the host resolves to several families, otherwise the first
        // address is used.
        IPAddress[] targetAddresses = await Dns.GetHostAddressesAsync(targetHost, cancellationToken)
            .ConfigureAwait(false);
        IPAddress targetAddress = targetAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? targetAddresses.FirstOrDefault()
            ?? throw new InvalidOperationException($"Could not resolve device host '{targetHost}'.");

        // Connecting a UDP socket sends nothing; it only makes the OS choose a route, and the
        // socket's local endpoint then shows the interface address facing the device. The port
        // value only has to form a valid endpoint.
        using var socket = new Socket(targetAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        await socket.ConnectAsync(new IPEndPoint(targetAddress, 9), cancellationToken).ConfigureAwait(false);
        return ((IPEndPoint)socket.LocalEndPoint!).Address;
    }

    /// <summary>
    /// 24 random bytes give 32 Base64 characters with no padding; swapping '+' and '/' keeps the
    /// token safe in a URL path segment.
    /// </summary>
    private static string CreateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private Uri CreateFileUri(string fullPath, IPAddress localAddress, Guid? sessionId)
    {
        // Session files always get a new token so each session's URL maps to its own lease;
        // session-free files share one token per path through GetOrAdd, whose factory also
        // registers the reverse entry.
        string token = sessionId.HasValue
            ? CreateToken()
            : _tokensByFile.GetOrAdd(fullPath, path =>
            {
                string newToken = CreateToken();
                _filesByToken[newToken] = new StreamedFile(path, null);
                return newToken;
            });
        if (sessionId is { } nonNullSessionId)
            _filesByToken[token] = new StreamedFile(fullPath, nonNullSessionId);

        string escapedName = Uri.EscapeDataString(Path.GetFileName(fullPath));
        return new Uri($"{GetServerOrigin(localAddress)}/media/{token}/{escapedName}");
    }

    private string GetServerOrigin(IPAddress localAddress)
    {
        int port = ((IPEndPoint)_listener!.LocalEndpoint).Port;
        string host = localAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{localAddress}]"
            : localAddress.ToString();
        return $"http://{host}:{port}";
    }

    /// <summary>
    /// The lookup is case-insensitive through lower-casing; unknown extensions are sent as generic
    /// binary.
    /// </summary>
    private static string GetContentType(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".flac" => "audio/flac",
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".wma" => "audio/x-ms-wma",
        ".ogg" or ".opus" => "audio/ogg",
        ".aif" or ".aiff" => "audio/aiff",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Error replies carry an empty body and close the connection, like every other response here.
    /// </summary>
    private static async Task WriteErrorAsync(Stream output, int statusCode, string reason,
        CancellationToken cancellationToken)
    {
        byte[] message = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {statusCode} {reason}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        await output.WriteAsync(message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancelling first lets the accept loop's exception filters treat the listener's stop as
    /// shutdown; after disposal EnsureStarted throws, so no new URLs can be created.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _shutdown.Cancel();
        _listener?.Stop();
        _shutdown.Dispose();
    }

    /// <summary>
    /// A null SessionId marks a file served without any lease check.
    /// </summary>
    private sealed record StreamedFile(string FilePath, Guid? SessionId);
    private sealed record StreamedPlaylist(
        IReadOnlyList<StreamedPlaylistTrack> Tracks,
        Guid? SessionId);

    private sealed record StreamedPlaylistTrack(string DisplayName, Uri StreamUri);
}
