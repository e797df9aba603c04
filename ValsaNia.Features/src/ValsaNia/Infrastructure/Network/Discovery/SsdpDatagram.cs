using System.Net;

namespace ValsaNia.Infrastructure.Network.Discovery;

/// <summary>One received SSDP datagram: its text, its sender and the local address it came in on.</summary>
internal sealed record SsdpDatagram(
    string Text,
    IPEndPoint RemoteEndPoint,
    IPAddress LocalAddress,
    DateTimeOffset ReceivedAt);
