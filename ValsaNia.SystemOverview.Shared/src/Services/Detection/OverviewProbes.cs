using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection.AudioEndpointProbe;
using static ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection.NetworkProbe;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

/// <summary>
/// What the detectors read from the operating system; each platform edition registers its own.
/// </summary>
internal interface IOverviewEnvironment
{
    IReadOnlyList<ArpEntry> ReadArpCache();
    DefaultRenderEndpoint? GetDefaultRenderEndpoint();
}

/// <summary>
/// Network facts read through System.Net.NetworkInformation, which works on every platform.
/// </summary>
internal static class NetworkProbe
{
    internal sealed record ArpEntry(IPAddress IpAddress, string MacAddress, uint InterfaceIndex);

    /// <summary>
    /// The IPv4 gateway of the first interface that is up and has one; null when there is none.
    /// </summary>
    internal static IPAddress? GetDefaultGatewayIp() =>
        GetPrimaryInterface()?.GetIPProperties().GatewayAddresses
            .Select(gateway => gateway.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);

    internal static NetworkInterface? GetPrimaryInterface()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic =>
                nic.OperationalStatus == OperationalStatus.Up &&
                nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                nic.GetIPProperties().GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    internal static int? GetInterfaceIndex(NetworkInterface nic)
    {
        try
        {
            return nic.GetIPProperties().GetIPv4Properties()?.Index;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A Wi-Fi interface gives Wireless; any other or unknown interface counts as a wired network link.
    /// </summary>
    internal static Models.ConnectionType ClassifyByInterfaceIndex(uint? interfaceIndex)
    {
        if (interfaceIndex is null) return Models.ConnectionType.Network;
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => (uint?)GetInterfaceIndex(item) == interfaceIndex);
            return nic?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? Models.ConnectionType.Wireless : Models.ConnectionType.Network;
        }
        catch (NetworkInformationException)
        {
            return Models.ConnectionType.Network;
        }
    }
}

/// <summary>
/// The default sound output of this computer, as the platform environment reports it.
/// </summary>
internal static class AudioEndpointProbe
{
    internal enum DigitalOutputKind { Unknown, Analogue, Digital, HDMI }

    internal readonly record struct DefaultRenderEndpoint(string Name, DigitalOutputKind Kind)
    {
        public bool IsDigital => Kind is DigitalOutputKind.Digital or DigitalOutputKind.HDMI;
    }
}
