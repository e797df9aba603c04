using ValsaNia.Contracts.Features.ConnectionManagement;
using System;
using System.Threading.Tasks;

namespace ValsaNia.Features.ConnectionManagement.Services;

/// <summary>
/// Central hub for component connection recovery: owns the reconnect/retry logic and the
/// UPnP address-discovery strategy, so a device that kept its network identity reconnects
/// and one whose address changed is found again — with the same in-place recovery overlay.
/// </summary>
public interface IConnectionManager
{
    /// <summary>Arms recovery in place: pins the overlay and reattempts until back or cancelled.</summary>
    void Reconnect(string componentId);

    /// <summary>Arms recovery and awaits this attempt.</summary>
    Task ReconnectAsync(string componentId);

    /// <summary>Current recovery state for a component.</summary>
    ConnectionRecoveryState GetState(string componentId);

    /// <summary>Drops state and cancels any in-flight reconnect for a component.</summary>
    void Clear(string componentId);

    /// <summary>
    /// Reports a connection failure of a component; decides whether to start address
    /// discovery or in-place recovery.
    /// </summary>
    Task ReportConnectionFailureAsync(string componentId, Exception error, bool wasConnected);

    /// <summary>
    /// Moves a component to a newly-observed network address, then resumes. Returns false if
    /// the component can no longer be controlled.
    /// </summary>
    Task<bool> ApplyDeviceAddressChangeAsync(string componentId, string newIpAddress);

    /// <summary>
    /// Starts the network search for a component's device.
    /// </summary>
    Task StartDiscoveryAsync(string componentId);
}
