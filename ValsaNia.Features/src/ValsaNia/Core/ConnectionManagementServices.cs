/*
 * Registers the connection manager and the startup discovery service as singletons, adding the
 * system clock only if no TimeProvider exists yet.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Core;

public static class ConnectionManagementServices
{
	public static void AddConnectionManagement(
		this IServiceCollection services)
	{
		services.TryAddSingleton(TimeProvider.System);
		services.AddSingleton<ConnectionManager>();
		// Same instance as the concrete registration above.
		services.AddSingleton<IConnectionManager>(provider =>
			provider.GetRequiredService<ConnectionManager>());
		services.AddSingleton<StartupDeviceDiscoveryService>();
	}
}
