using System.Net.Sockets;

namespace ValsaNia.Infrastructure.Network.Discovery;

/// <summary>Sends and receives raw SSDP datagrams.</summary>
internal interface ISsdpTransport : IAsyncDisposable
{
    /// <summary>Starts receiving unicast and multicast datagrams using independent sockets.</summary>
    Task StartAsync(Func<SsdpDatagram, ValueTask> onDatagram, CancellationToken cancellationToken);

    /// <summary>Broadcasts an SSDP M-SEARCH request on available IPv4 interfaces.</summary>
    Task SendSearchAsync(string searchTarget, int maximumWaitSeconds, CancellationToken cancellationToken);
}

/// <summary>
/// Each call creates a new transport, which the caller owns and must dispose of asynchronously.
/// </summary>
internal interface ISsdpTransportFactory
{
    ISsdpTransport Create();
}
