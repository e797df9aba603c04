/*
 * Serves as the Tidal plugin's entry point for the host. ConfigureServices registers the feature
 * and its services in the container. CompoundEntitlements adjusts the entitlement list according
 * to the license type. RegisterFeatures onboards the singleton TidalFeature. InitializeAsync
 * registers that same instance with the capabilities resolver and adds a Tidal ecosystem entry.
 */
using System;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Licensing;
using System.Collections.Generic;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Contracts.Infrastructure.Theming;
using ValsaNia.TidalPlugin.Features.Tidal;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.ControlCards;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.Services;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

namespace ValsaNia.TidalPlugin;

public class TidalPlugin : IPlugin
{
    public void ConfigureServices(IServiceCollection services)
    {
        // features
        services.AddSingleton<TidalFeature>();
        // services
        services.AddSingleton<ITidalApiService, TidalApiTidalApiService>();
        // As a singleton, a single registrar subscribes to AuthenticationChanged and holds the
        // single player registration.
        services.AddSingleton<ITidalPlayerRegistrar, TidalPlayerRegistrar>();
        // other
        services.AddTransient<TidalSettingsCardViewModel>();
        // Transient, so each TidalFeature.CreateFrom call builds a new component.
        services.AddTransient<TidalAudioComponent>();
        services.AddTransient<TidalIsNotRunningCardViewModel>();
        services.AddSingleton<ITidalDesktopApplicationService, TidalDesktopApplicationService>();
    }
    
    public void CompoundEntitlements(LicenseTypes licenseType, List<Contracts.Features.Entitlement.Entitlement> entitlements)
    {
        switch (licenseType)
        {
            // Proprietary licenses get a TidalEntitlement whose Value is false, which counts as
            // not entitled.
            case LicenseTypes.Proprietary:
                entitlements.Add(new TidalEntitlement(false));
                break; 
            case LicenseTypes.FoundersEdition:
            case LicenseTypes.Preview:
            // These license types leave the list unchanged, and a missing TidalEntitlement also
            // counts as not entitled.
            case LicenseTypes.None:
                break;
            case LicenseTypes.Trial:
                // Trial does not add an entitlement but sets Value on a TidalEntitlement that is
                // already in the list, so the list must contain one at this point.
                entitlements.GetEntitlement<TidalEntitlement>().Value = true;
                break;
        }
    }

    public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
    {
        // This resolves the same singleton instance that InitializeAsync registers with the
        // capabilities resolver.
        var tidalFeature =  pluginServiceProvider.GetRequiredService<TidalFeature>();
        
        await featureManager.Onboard(tidalFeature);
    }

    public Task InitializeAsync(IServiceProvider pluginServiceProvider)
    {
        // tidal
        var tidalFeature =  pluginServiceProvider.GetRequiredService<TidalFeature>();
        var capabilitiesResolver = pluginServiceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
        capabilitiesResolver.Register(tidalFeature);

        // Ecosystem registration
        var ecosystemRegistry = pluginServiceProvider.GetRequiredService<IEcosystemRegistry>();
        // Registers the ecosystem with the id "tidal", a display name, a single alias and the
        // color RGB(0, 153, 255).
        ecosystemRegistry.Register(new EcosystemInfo(
            "tidal", "Tidal",
            new[] { "tidal" },
            System.Windows.Media.Color.FromRgb(0, 153, 255)));

        return Task.CompletedTask;
    }
}
