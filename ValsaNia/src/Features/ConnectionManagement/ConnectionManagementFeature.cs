/*
 * Ties device discovery at startup to the feature lifecycle: activation calls Activate on the
 * injected StartupDeviceDiscoveryService and deactivation calls Deactivate, both synchronously.
 */
namespace ValsaNia.Features.ConnectionManagement;
using System.Threading.Tasks;

using ValsaNia.Contracts.Features;
using ValsaNia.Features.ConnectionManagement.Services;

/// <summary>
/// Declaring IConnectionManager as a parameter makes the container resolve it when this feature is
/// built, though the value itself is discarded.
/// </summary>
internal class ConnectionManagementFeature(IConnectionManager _, StartupDeviceDiscoveryService startupDeviceDiscoveryService) : IFeature
{
    public string DisplayName => "Connection management";

    public Task ActivateAsync()
    {
        startupDeviceDiscoveryService.Activate();
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        startupDeviceDiscoveryService.Deactivate();
        return Task.CompletedTask;
    }
}
