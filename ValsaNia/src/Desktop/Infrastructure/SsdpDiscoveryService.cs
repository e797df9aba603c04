/*
 * Runs one SSDP search. SearchAsync starts the transport receiving before the M-SEARCH is sent, so
 * early replies are caught. It then waits the request's DiscoveryTime, cancels receiving and
 * returns the parsed replies that start with "HTTP/". The UDP transport binds one IPv4 socket to
 * an ephemeral port and reports the local address each reply arrived on.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Infrastructure.Network.Discovery;

namespace ValsaNia.Infrastructure.Network.Discovery;

/// <summary>
/// Sends one SSDP M-SEARCH and collects the replies that arrive within the request's discovery
/// time. The search goes to SearchEndpoint: the SSDP_SEARCH_ENDPOINT setting (environment variable,
/// "address:port"), 127.0.0.1:1900 unless set, so runs stay on this machine; set it to
/// 239.255.255.250:1900 for a real network.
/// </summary>
internal sealed class SsdpDiscoveryService : ISsdpDiscoveryService
{
    private readonly ISsdpTransportFactory transports;
    private readonly ILogger<SsdpDiscoveryService>? logger;

    public SsdpDiscoveryService(ILogger<SsdpDiscoveryService>? logger = null)
        : this(new UdpSsdpTransportFactory(SearchEndpoint()), logger) { }

    internal SsdpDiscoveryService(ISsdpTransportFactory transports, ILogger<SsdpDiscoveryService>? logger = null)
    {
        this.transports = transports;
        this.logger = logger;
    }

    internal static IPEndPoint SearchEndpoint() =>
        IPEndPoint.TryParse(Environment.GetEnvironmentVariable("SSDP_SEARCH_ENDPOINT") ?? "", out var endpoint)
            ? endpoint
            : new IPEndPoint(IPAddress.Loopback, 1900);

    public async Task<IReadOnlyList<SsdpResponse>> SearchAsync(SsdpSearchRequest request, CancellationToken cancellationToken = default)
    {
        var responses = new List<SsdpResponse>();
        await using var transport = transports.Create();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await transport.StartAsync(datagram =>
        {
            // Only replies count; NOTIFY and other searches on the wire are skipped.
            if (datagram.Text.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                lock (responses)
                    responses.Add(new SsdpResponse(datagram.Text, datagram.RemoteEndPoint, datagram.LocalAddress,
                        ParseHeaders(datagram.Text), datagram.ReceivedAt));
            return ValueTask.CompletedTask;
        }, window.Token);
        await transport.SendSearchAsync(request.SearchTarget, request.MaximumWaitSeconds, cancellationToken);
        // If the caller cancels, the delay throws, the window is still cancelled in finally, and
        // the exception leaves SearchAsync.
        try { await Task.Delay(request.DiscoveryTime, cancellationToken); }
        finally { window.Cancel(); }
        // The receive loop may still add a reply here, because the transport is disposed only on
        // return; ToArray hands back a copy.
        lock (responses)
        {
            logger?.LogDebug("SSDP search for {Target} received {Count} replies.", request.SearchTarget, responses.Count);
            return responses.ToArray();
        }
    }

    internal static IReadOnlyDictionary<string, string> ParseHeaders(string text)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Skip(1) drops the status line. Lines without a colon, or starting with one, such as the
        // blank end lines, are ignored.
        foreach (var line in text.Split("\r\n").Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return headers;
    }
}

internal sealed class UdpSsdpTransportFactory(IPEndPoint searchEndpoint) : ISsdpTransportFactory
{
    public ISsdpTransport Create() => new UdpSsdpTransport(searchEndpoint);
}

/// <summary>
/// One UDP socket on an ephemeral port: it sends the M-SEARCH and receives the unicast replies.
/// </summary>
internal sealed class UdpSsdpTransport(IPEndPoint searchEndpoint) : ISsdpTransport
{
    private readonly Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private Task receiving = Task.CompletedTask;

    public Task StartAsync(Func<SsdpDatagram, ValueTask> onDatagram, CancellationToken cancellationToken)
    {
        // Packet information must be on before receiving, so ReceiveMessageFromAsync can report
        // the local address each datagram came in on.
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        receiving = ReceiveAsync(onDatagram, cancellationToken);
        return Task.CompletedTask;
    }

    private async Task ReceiveAsync(Func<SsdpDatagram, ValueTask> onDatagram, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var result = await socket.ReceiveMessageFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken);
                // The callback is awaited before the next receive, so the single buffer can be
                // reused and datagrams are handled in arrival order.
                await onDatagram(new SsdpDatagram(Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes),
                    (IPEndPoint)result.RemoteEndPoint, result.PacketInformation.Address, DateTimeOffset.UtcNow));
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    public async Task SendSearchAsync(string searchTarget, int maximumWaitSeconds, CancellationToken cancellationToken)
    {
        // HOST always names the standard multicast group, even when the search is sent to
        // loopback.
        var message = "M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: {maximumWaitSeconds}\r\nST: {searchTarget}\r\n\r\n";
        await socket.SendToAsync(Encoding.ASCII.GetBytes(message), SocketFlags.None, searchEndpoint, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Closing the socket ends any pending receive, whose exception the loop swallows, so
        // awaiting the loop then completes.
        socket.Dispose();
        await receiving;
    }
}
