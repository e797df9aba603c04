/*
 * Registers the feature manager as a singleton behind its interface through the plugin-forwarding
 * helper, so a single shared FeatureManager is resolved.
 */
using ValsaNia.Features.FeatureManagement.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.FeatureManagement.Infrastructure;

public class FeatureMangementServiceRegistrations : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingletonWithPluginForwarding<IFeatureManager, FeatureManager>();
    }
}
