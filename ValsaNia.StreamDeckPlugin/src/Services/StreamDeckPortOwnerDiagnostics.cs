using System.Net;
using System.Net.NetworkInformation;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Looks through the machine's TCP listeners for one on the port (on this machine or any address).
/// </summary>
internal sealed class StreamDeckPortOwnerDiagnostics : IStreamDeckPortOwnerDiagnostics
{
    public Task<StreamDeckPortConflictDiagnostic?> DiagnoseAsync(int port)
    {
        var listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Any(endPoint => endPoint.Port == port
                && (IPAddress.IsLoopback(endPoint.Address) || endPoint.Address.Equals(IPAddress.Any) || endPoint.Address.Equals(IPAddress.IPv6Any)));
        return Task.FromResult(listening ? new StreamDeckPortConflictDiagnostic("another program") : null);
    }
}
