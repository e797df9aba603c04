using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using ValsaNia.StreamDeckPlugin.Services.Api;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// WebSocket server on 127.0.0.1 that the Stream Deck software's plug-in connects to
/// (ws://127.0.0.1:&lt;port&gt;/?pluginVersion=x.y.z). A new client first gets the device and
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
    private HttpListener? _listener;
    private CancellationTokenSource? _stopping;
    private int _port = StreamDeckConstants.DefaultPort;

    public event EventHandler? ClientConnected;
    public event EventHandler? ClientDisconnected;
    public event EventHandler? StatusChanged;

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

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }
        var port = _port;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            listener.Close();
            var diagnostic = await portOwnerDiagnostics.DiagnoseAsync(port) ?? new StreamDeckPortConflictDiagnostic(null);
            LastStartFailure = new StreamDeckListenerFailure(port, ex.ErrorCode, diagnostic);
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

    public async Task StopAsync()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        if (listener is null)
        {
            return;
        }
        _stopping?.Cancel();
        listener.Close();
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

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stopping.IsCancellationRequested || !listener.IsListening)
            {
                return;
            }
            _ = ServeClientAsync(context, stopping);
        }
    }

    private async Task ServeClientAsync(HttpListenerContext context, CancellationToken stopping)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            context.Response.Close();
            return;
        }
        StreamDeckClientConnection client;
        try
        {
            var webSocketContext = await context.AcceptWebSocketAsync(null);
            client = new StreamDeckClientConnection(Guid.NewGuid().ToString("N"), context.Request.QueryString["pluginVersion"], webSocketContext.WebSocket);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpListenerException)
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
            await SendAsync(client, await messageHandler.GetDeviceListMessageAsync(client.ApiVersion));
            await SendAsync(client, await messageHandler.GetPresetsListMessageAsync(null, client.ApiVersion));
            while (await ReceiveAsync(client.Socket, stopping) is { } message)
            {
                monitor.RecordInbound(client.Id, message);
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
            lock (_sync)
            {
                _clients.Remove(client);
            }
            client.Socket.Dispose();
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }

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
        await client.SendLock.WaitAsync();
        try
        {
            await client.Socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            monitor.RecordOutbound(client.Id, message);
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    /// <summary>Null when the client closes the connection.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken stopping)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, stopping);
            if (result.MessageType == WebSocketMessageType.Close)
            {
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
