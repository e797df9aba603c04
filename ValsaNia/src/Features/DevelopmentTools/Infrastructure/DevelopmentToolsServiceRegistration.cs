/*
 * Registers the development tools feature's services in the container: the tools and the
 * configuration service as single shared instances, and the window as a new instance on each
 * resolution.
 */
using ValsaNia.Infrastructure;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Features.DevelopmentTools.Services;
using ValsaNia.Features.DevelopmentTools.Controls;
using ValsaNia.Features.Plugins.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.DevelopmentTools.Infrastructure;

public class DevelopmentToolsServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        // Qualified in full because the class name matches a namespace segment.
        services.AddSingletonWithPluginForwarding<IDevelopmentTools, Features.DevelopmentTools.Services.DevelopmentTools>();
        services.AddSingleton<IDevelopmentConfigurationService, DevelopmentConfigurationService>();
        services.AddTransient<DevelopmentToolsWindow>();
    }
}
