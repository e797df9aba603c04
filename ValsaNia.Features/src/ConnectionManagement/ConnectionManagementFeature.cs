/*
 * Runs a connection manager and a startup device discovery service as one feature, starting and
 * stopping both together synchronously.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Features.ConnectionManagement;

internal sealed class ConnectionManagementFeature(ConnectionManager connectionManager, StartupDeviceDiscoveryService startupDeviceDiscoveryService) : IFeature
{
    public string DisplayName => "Connection management";

    public Task ActivateAsync()
    {
        connectionManager.Activate();
        startupDeviceDiscoveryService.Activate();
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        // Deactivation stops the two services in the reverse of their activation order, so
        // discovery stops before the connection manager.
        startupDeviceDiscoveryService.Deactivate();
        connectionManager.Deactivate();
        return Task.CompletedTask;
    }
}
