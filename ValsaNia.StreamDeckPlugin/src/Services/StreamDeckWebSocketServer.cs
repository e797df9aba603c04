/*
 * Runs a minimal WebSocket server on a TcpListener. An accept loop hands each TCP connection to
 * its own serving task, which performs the HTTP upgrade by hand, registers the client, pushes the
 * device and preset lists, and then reads messages until the socket closes. Every reply and
 * broadcast goes through SendAsync, which serializes writes per client. Start and stop share
 * _listener and the _stopping token with all the loops, and changing Port while running restarts
 * the server.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.Extensions.Logging;
using ValsaNia.StreamDeckPlugin.Services.Api;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// WebSocket server that the Stream Deck software's plug-in connects to
/// (ws://127.0.0.1:&lt;port&gt;/?pluginVersion=x.y.z); it listens on the loopback address only. A new client first gets the device and
/// preset lists; each request is answered as soon as it is handled, so replies may come out of
/// order and carry the request's id.
/// </summary>
internal sealed class StreamDeckWebSocketServer(
    IStreamDeckMessageHandler messageHandler,
    IStreamDeckCommunicationMonitor monitor,
    IStreamDeckPortOwnerDiagnostics portOwnerDiagnostics,
    ILogger<StreamDeckWebSocketServer> logger) : IStreamDeckWebSocketServer
{
    private readonly object _sync = new();
    private readonly List<StreamDeckClientConnection> _clients = [];
    /// <summary>
    /// Non-null exactly while running; StopAsync swaps it out atomically, so only one of several
    /// concurrent stops does the shutdown.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;
    private int _port = StreamDeckConstants.DefaultPort;

    public event EventHandler? ClientConnected;
    public event EventHandler? ClientDisconnected;
    public event EventHandler? StatusChanged;

    /// <summary>
    /// Setting the same value does nothing. A new value set while stopped waits for the next
    /// StartAsync, and while running it starts a restart that is not awaited.
    /// </summary>
    public int Port
    {
        get => _port;
        set
        {
            if (_port == value)
            {
                return;
            }
            _port = value;
            if (IsRunning)
            {
                _ = RestartAsync();
            }
        }
    }

    public int ConnectedClientCount
    {
        get { lock (_sync) return _clients.Count; }
    }

    public IReadOnlyList<StreamDeckClientConnection> ConnectedClients
    {
        get { lock (_sync) return [.. _clients]; }
    }

    public bool IsRunning => _listener is not null;

    public StreamDeckListenerFailure? LastStartFailure { get; private set; }

    /// <summary>
    /// A bind failure is not thrown. It is stored in LastStartFailure with the port and the
    /// socket's native error code, plus a diagnostic that names no owner when the lookup finds
    /// none. StatusChanged fires on both failure and success.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }
        // Copied so that the failure record and the log name the port that was actually tried.
        var port = _port;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            var diagnostic = await portOwnerDiagnostics.DiagnoseAsync(port) ?? new StreamDeckPortConflictDiagnostic(null);
            LastStartFailure = new StreamDeckListenerFailure(port, ex.NativeErrorCode, diagnostic);
            logger.LogWarning(ex, "Stream Deck server could not listen on port {Port}", port);
            StatusChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        LastStartFailure = null;
        _stopping = new CancellationTokenSource();
        _listener = listener;
        _ = AcceptLoopAsync(listener, _stopping.Token);
        logger.LogInformation("Stream Deck server listening on 127.0.0.1:{Port}", port);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancels the token before stopping the listener, so the accept loop sees the cancellation and
    /// returns quietly. Each client then gets a close frame with one second to send it and is
    /// aborted if that fails; removing clients from the list is left to their serving tasks.
    /// </summary>
    public async Task StopAsync()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        if (listener is null)
        {
            return;
        }
        _stopping?.Cancel();
        listener.Stop();
        foreach (var client in ConnectedClients)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await client.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "Server stopping", timeout.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                client.Socket.Abort();
            }
        }
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each client gets the event built for its own last requested API version; a send error is
    /// only logged, so the remaining clients still receive it.
    /// </summary>
    public async Task BroadcastAsync(StreamDeckProtocolEvent protocolEvent, object? payload = null)
    {
        foreach (var client in ConnectedClients)
        {
            try
            {
                await SendAsync(client, messageHandler.CreateEventMessage(client.ApiVersion, protocolEvent, payload));
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
            {
                logger.LogDebug(ex, "Stream Deck event not delivered to {Client}", client.Id);
            }
        }
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Each connection is served in a task that is not awaited, so one slow handshake does not hold
    /// up the next accept.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient connection;
            try
            {
                connection = await listener.AcceptTcpClientAsync(stopping);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            _ = ServeClientAsync(connection, stopping);
        }
    }

    private async Task ServeClientAsync(TcpClient connection, CancellationToken stopping)
    {
        using var ownedConnection = connection;
        StreamDeckClientConnection client;
        try
        {
            var stream = connection.GetStream();
            var (accepted, pluginVersion) = await AcceptUpgradeAsync(stream, stopping);
            if (!accepted)
            {
                return;
            }
            var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
            client = new StreamDeckClientConnection(Guid.NewGuid().ToString("N"), pluginVersion, socket);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            logger.LogDebug(ex, "Stream Deck WebSocket handshake failed");
            return;
        }
        lock (_sync)
        {
            _clients.Add(client);
        }
        ClientConnected?.Invoke(this, EventArgs.Empty);
        try
        {
            // A new client still has ApiVersion 1, so the first device and preset lists use
            // version 1.
            await SendAsync(client, await messageHandler.GetDeviceListMessageAsync(client.ApiVersion));
            await SendAsync(client, await messageHandler.GetPresetsListMessageAsync(null, client.ApiVersion));
            // Replies are sent from tasks that are not awaited, so reading continues while a
            // request is handled and a fast reply can overtake a slow one.
            while (await ReceiveAsync(client.Socket, stopping) is { } message)
            {
                monitor.RecordInbound(client.Id, message);
                // Updated before the request is handled, so later broadcasts to this client use
                // the version of its latest request.
                client.ApiVersion = messageHandler.GetRequestedApiVersion(message);
                _ = RespondAsync(client, message);
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Stream Deck client {Client} dropped", client.Id);
        }
        finally
        {
            // Runs for a dropped client and a closed client alike: the client leaves the list, its
            // socket is disposed and ClientDisconnected fires.
            lock (_sync)
            {
                _clients.Remove(client);
            }
            client.Socket.Dispose();
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A failed request is only logged, and the client gets no reply for it.
    /// </summary>
    private async Task RespondAsync(StreamDeckClientConnection client, string message)
    {
        try
        {
            await SendAsync(client, await messageHandler.HandleMessageAsync(message));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Stream Deck request from {Client} not answered", client.Id);
        }
    }

    private async Task SendAsync(StreamDeckClientConnection client, string message)
    {
        // Replies and broadcasts may send at the same time, and a WebSocket allows only one send
        // at a time, so the per-client lock puts them in order.
        await client.SendLock.WaitAsync();
        try
        {
            // Recorded before the send, so the history already holds a reply the client has read.
            monitor.RecordOutbound(client.Id, message);
            // Not tied to the stopping token, so a stop does not cut off a send that is already
            // under way.
            await client.Socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    /// <summary>
    /// Reads the HTTP upgrade request and answers 101 Switching Protocols (RFC 6455), or 400 when it
    /// is no WebSocket request. The plug-in version comes from the request's query.
    /// </summary>
    private static async Task<(bool Accepted, string? PluginVersion)> AcceptUpgradeAsync(NetworkStream stream, CancellationToken stopping)
    {
        var request = new StringBuilder();
        var octet = new byte[1];
        // Reads one byte at a time so that nothing past the blank line ending the headers is taken
        // from the stream; those bytes belong to the WebSocket frames.
        while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            // More than 8192 characters without the end of the headers, or a closed stream,
            // rejects the connection without sending any answer.
            if (request.Length > 8192 || await stream.ReadAsync(octet, stopping) == 0)
            {
                return (false, null);
            }
            request.Append((char)octet[0]);
        }
        // Header lines after the request line are split at the first colon, so a value that
        // contains colons stays whole; the header name is matched case-insensitively.
        var lines = request.ToString().Split("\r\n");
        var key = lines.Skip(1).Select(line => line.Split(':', 2))
            .FirstOrDefault(header => header.Length == 2 && header[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
        if (key is null)
        {
            await stream.WriteAsync("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), stopping);
            return (false, null);
        }
        // Sec-WebSocket-Accept is the base64 SHA-1 hash of the key joined with the fixed string
        // that RFC 6455 prescribes.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), stopping);
        // For the request line GET /?pluginVersion=1.2.0 HTTP/1.1 the target is
        // /?pluginVersion=1.2.0, the query is pluginVersion=1.2.0 and the version is 1.2.0;
        // without that query value the version is null.
        var target = lines[0].Split(' ') is { Length: >= 2 } parts ? parts[1] : "/";
        var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
        return (true, HttpUtility.ParseQueryString(query)["pluginVersion"]);
    }

    /// <summary>Null when the client closes the connection.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken stopping)
    {
        // Frames are appended to one buffer until EndOfMessage, so a message longer than 8192
        // bytes is joined before it is decoded.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, stopping);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answers the client's close frame to complete the close handshake.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }
    }
}
