/*
 * Wires the product catalog into the service container. The catalog is registered as a single
 * shared instance with plugin forwarding, and the missing-information reporter is registered as
 * transient.
 */
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Features.ProductInformationCatalog.Services;
using ValsaNia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.ProductInformationCatalog.Infrastructure;

internal class ProductInformationCatalogServiceRegistrations : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingletonWithPluginForwarding<IProductInformationCatalog, Services.ProductInformationCatalog>();
        // A transient registration works because the reporter keeps its record of already-reported
        // items in user settings, not in the instance.
        services.AddTransient<IMissingProductInformationReporter, MissingProductInformationReporter>();
    }
}
