/*
 * Plugs Surface Dial support into the host. ConfigureServices registers the system clock, the
 * feature, the dial service and the settings view model as singletons. CompoundEntitlements grants
 * the dial entitlement, and RegisterFeatures resolves the feature and onboards it with the feature
 * manager. Resolving the feature also builds the dial service, whose events the feature subscribes
 * to in its constructor.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.MicrosoftSurfaceDialPlugin.Controls;
using ValsaNia.MicrosoftSurfaceDialPlugin.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.MicrosoftSurfaceDialPlugin.Infrastructure;

public class MicrosoftSurfaceDialPlugin : IPlugin
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<MicrosoftSurfaceDialFeature>();
        services.AddSingleton<IMicrosoftSurfaceDialService, MicrosoftSurfaceDialService>();
        services.AddSingleton<MicrosoftSurfaceDialSettingsCardViewModel>();
    }

    public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
    {
        // Only the Standard license adds the entitlement, set to true; any other license type
        // leaves the list unchanged.
        switch (licenseType)
        {
            case LicenseTypes.Standard:
                entitlements.Add(new MicrosoftSurfaceDialEntitlement( true ));
                break;
        }
    }

    public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
    {
        var feature = pluginServiceProvider.GetRequiredService<MicrosoftSurfaceDialFeature>();
        await featureManager.Onboard( feature );
    }

    public Task InitializeAsync(IServiceProvider pluginServiceProvider)
    {
        return Task.CompletedTask;
    }
}
