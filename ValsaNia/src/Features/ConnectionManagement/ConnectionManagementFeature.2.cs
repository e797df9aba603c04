/*
 * A feature with no behavior: activation and deactivation complete at once, and the connection
 * manager the constructor receives is not stored.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Features.ConnectionManagement;

internal class ConnectionManagementFeature : IFeature
{
    public ConnectionManagementFeature(IConnectionManager connectionManager)
    {
    }

    public string DisplayName => "Connection management";

    public Task ActivateAsync()
    {
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }
}
