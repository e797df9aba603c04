/*
 * One received SSDP reply with its raw text, header map, sender and local addresses, and receipt
 * time.
 */
namespace ValsaNia.Contracts.Infrastructure.Network.Discovery;

using System.Net;

public sealed record SsdpResponse(
    string ResponseText,
    IPEndPoint RemoteEndPoint,
    IPAddress LocalAddress,
    IReadOnlyDictionary<string, string> Headers,
    DateTimeOffset ReceivedAt);
