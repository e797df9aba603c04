// Stand-in for the Zeroconf library (not served by NuGet): browses one DNS-SD service type with an mDNS query over UDP.
// The query goes to ZeroconfResolver.QueryEndpoint, taken from the ZEROCONF_QUERY_ENDPOINT setting (environment variable,
// "address:port"); it is 127.0.0.1:5353 unless set, so runs stay on this machine. Set it to 224.0.0.251:5353 for a real network.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Zeroconf;

public interface IService
{
    string Name { get; }
    int Port { get; }
}

public interface IZeroconfHost
{
    string DisplayName { get; }
    string IPAddress { get; }
    IReadOnlyDictionary<string, IService> Services { get; }
}

public static class ZeroconfResolver
{
    public static IPEndPoint QueryEndpoint { get; set; } =
        IPEndPoint.Parse(Environment.GetEnvironmentVariable("ZEROCONF_QUERY_ENDPOINT") is { Length: > 0 } value ? value : "127.0.0.1:5353");

    /// <summary>
    /// Sends a PTR query for the protocol and gathers answers for scanTime; when nothing answered it
    /// tries again up to retries times, retryDelayMilliseconds apart. Each new host is also handed
    /// to callback. The query is sent from one socket; the given interfaces are not bound one by one.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default, int retries = 2,
        int retryDelayMilliseconds = 2000, Action<IZeroconfHost>? callback = null, CancellationToken cancellationToken = default,
        NetworkInterface[]? netInterfacesToSendRequestOn = null)
    {
        var query = new Message();
        query.Questions.Add(new Question { Name = protocol.TrimEnd('.'), Type = DnsType.PTR });
        var request = query.ToByteArray();
        var hosts = new Dictionary<string, IZeroconfHost>();
        using var udp = new UdpClient(new IPEndPoint(QueryEndpoint.Address.IsLoopback() ? IPAddress.Loopback : IPAddress.Any, 0));

        for (var attempt = 0; attempt <= retries && hosts.Count == 0; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            await udp.SendAsync(request, QueryEndpoint, cancellationToken).ConfigureAwait(false);
            using var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            scan.CancelAfter(scanTime > TimeSpan.Zero ? scanTime : TimeSpan.FromSeconds(2));
            try
            {
                while (true)
                {
                    var received = await udp.ReceiveAsync(scan.Token).ConfigureAwait(false);
                    foreach (var host in ReadHosts(received.Buffer, protocol))
                    {
                        if (hosts.TryAdd(host.IPAddress + "|" + host.DisplayName, host))
                            callback?.Invoke(host);
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        return hosts.Values.ToArray();
    }

    private static IEnumerable<IZeroconfHost> ReadHosts(byte[] packet, string protocol)
    {
        var message = new Message();
        try
        {
            message.Read(packet, 0, packet.Length);
        }
        catch (Exception)
        {
            // Not a DNS message; other traffic on the port is ignored.
            return [];
        }

        var records = message.Answers.Concat(message.AdditionalRecords).ToArray();
        var service = new DomainName(protocol.TrimEnd('.'));
        return records.OfType<PTRRecord>()
            .Where(ptr => ptr.Name == service)
            .SelectMany(ptr => records.OfType<SRVRecord>().Where(srv => srv.Name == ptr.DomainName)
                .SelectMany(srv => records.OfType<ARecord>().Where(a => a.Name == srv.Target)
                    .Select(a => (IZeroconfHost)new Host(ptr.DomainName.Labels[0], a.Address.ToString(),
                        new Dictionary<string, IService> { [protocol] = new Service(protocol, srv.Port) }))))
            .ToArray();
    }

    private static bool IsLoopback(this IPAddress address) => IPAddress.IsLoopback(address);

    private sealed record Service(string Name, int Port) : IService;

    private sealed record Host(string DisplayName, string IPAddress, IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;
}
