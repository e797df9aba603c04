/*
 * Platform-independent plugin base that wires Tidal services into the host. Subclasses name the
 * platforms they support and add presentation services. ConfigureServices with a platform fills
 * the container, and RegisterFeatures and InitializeAsync later resolve TidalFeature from it.
 * CompoundEntitlements turns the license type into the Tidal entitlement.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Contracts.Presentation;
using ValsaNia.TidalPlugin.Features.Tidal;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.Services;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.TidalPlugin;

/// <summary>
/// A platform-independent plugin that provides Tidal functionality.
/// </summary>
public abstract class TidalPluginBase : IPlugin
{
    /// <summary>Whether this Tidal edition can run on the target platform.</summary>
    public abstract bool SupportsPlatform(ApplicationPlatform platform);

    /// <summary>Registers platform-specific presentation components.</summary>
    protected abstract void ConfigurePresentation(IServiceCollection services);

    /// <summary>
    /// Always throws, so a host must use the overload that takes an ApplicationPlatform.
    /// </summary>
    public void ConfigureServices(IServiceCollection services) =>
        throw new InvalidOperationException("The host must supply its application platform.");

    public void ConfigureServices(IServiceCollection services, ApplicationPlatform platform)
    {
        if (!SupportsPlatform(platform))
        {
            // Checked before anything is added, so an unsupported platform leaves the collection
            // as it was.
            throw new PlatformNotSupportedException($"This Tidal edition does not support {platform}.");
        }

        ConfigurePresentation(services);

        // Register Tidal-specific services
        services.AddSingleton<ITidalApiService, TidalApiTidalApiService>();
        // Singletons, so every consumer resolved from this container shares one API service and
        // one registrar.
        services.AddSingleton<ITidalPlayerRegistrar, TidalPlayerRegistrar>();
        services.AddSingleton<TidalSettingsCardViewModel>();
        services.AddTransient<TidalAudioComponent>();
    }

    /// <summary>Grants Tidal access with the license.</summary>
    public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
    {
        // License types other than Free and Pro leave the list unchanged.
        switch (licenseType)
        {
            case LicenseTypes.Free:
                entitlements.Add(new TidalEntitlement(false));
                break;

            case LicenseTypes.Pro:
                // Pro changes an existing entry rather than adding one, so it relies on a
                // TidalEntitlement already being in the list, such as the false one the Free case
                // adds.
                entitlements.GetEntitlement<TidalEntitlement>().Value = true;
                break;
        }
    }

    public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
    {
        var tidalFeature = pluginServiceProvider.GetRequiredService<TidalFeature>();
        await featureManager.Onboard(tidalFeature);
    }

    public Task InitializeAsync(IServiceProvider pluginServiceProvider)
    {
        var tidalFeature = pluginServiceProvider.GetRequiredService<TidalFeature>();
        // Hands the feature, which implements IProvideAudioComponentCapabilities, to the
        // capabilities resolver.
        pluginServiceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>()
            .Register(tidalFeature);
        pluginServiceProvider.GetRequiredService<IEcosystemRegistry>().Register(
            new EcosystemInfo(
                Id: "tidal",
                DisplayName: "Tidal",
                BrandKeywords: ["tidal"],
                Color: AccentColor.FromRgb(0, 153, 255)));
        // All the work above is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }
}
