using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Infrastructure;

namespace ValsaNia.Features.Plugins.Infrastructure;

/// <summary>
/// Service registrations for the plugins feature module.
/// </summary>
public class PluginsServiceRegistrations : IServiceRegistration
{
    /// <summary>
    /// Registers plugin services.
    /// </summary>
    public void AddServices(ServiceCollection services)
    {
        // Plugins
        services.AddSingleton<IPluginManager, PluginManager>();
    }
}
