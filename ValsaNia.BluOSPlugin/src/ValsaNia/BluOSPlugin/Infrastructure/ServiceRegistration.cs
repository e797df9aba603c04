/*
 * Registers the plugin's services with the container, making the BluOSSupport singleton reachable
 * as a feature, as a capability provider and as its own type.
 */
using ValsaNia.BluOSPlugin.Features.BluOSSupport;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.BluOSPlugin.Infrastructure;

public class ServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingleton<IFeature, BluOSSupport>();
        services.AddTransient<IProvideAudioComponentCapabilities>(
            provider => provider.GetRequiredService<BluOSSupport>()
        );
        // Resolves BluOSSupport by picking it out of the registered features, so this transient
        // entry returns the singleton instance. Single throws unless exactly one is registered.
        services.AddTransient(
            provider => provider.GetRequiredService<IFeature[]>().OfType<BluOSSupport>().Single()
        );
        services.AddSingleton<IBluOSPlayerRegistrar, BluOSPlayerRegistrar>();
        services.AddTransient<BlueOSDiscoveryService>();
    }
}
