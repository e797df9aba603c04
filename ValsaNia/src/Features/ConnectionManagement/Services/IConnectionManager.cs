using System.Threading.Tasks;

namespace ValsaNia.Features.ConnectionManagement.Services;

internal interface IConnectionManager
{
    /// <summary>
    /// Immediately disconnects and clears the discovery cache for the specified component,
    /// then starts a fresh discovery. Returns immediately — the actual work happens
    /// asynchronously so the caller (e.g. the network state monitor) is not blocked.
    /// </summary>
    void Reconnect(string componentId);

    /// <summary>
    /// Changes the IP address of a BluOS-style device and triggers an immediate reconnect.
    /// </summary>
    Task<bool> ApplyDeviceAddressChangeAsync(string componentId, string newIpAddress);

    /// <summary>
    /// Starts discovery for a single component.
    /// </summary>
    Task StartDiscoveryAsync(string componentId);
}
