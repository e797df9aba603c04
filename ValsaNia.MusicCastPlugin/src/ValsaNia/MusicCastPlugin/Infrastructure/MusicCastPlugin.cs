/*
 * Plugin entry point that wires MusicCast support into the host. It registers the services and
 * onboards MusicCastSupport as a feature. At initialization it makes MusicCastSupport the
 * capability source for its components and registers the MusicCast ecosystem.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.MusicCastPlugin.Features.MusicCastSupport;
using ValsaNia.Contracts.Presentation;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;

namespace ValsaNia.MusicCastPlugin.Infrastructure;

public class MusicCastPlugin : IPlugin
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Registered as singletons so the provider and the registrar's registration dictionary are
        // shared by every resolution. The discovery service is transient, but MusicCastSupport
        // keeps the one instance it received.
        services.AddSingleton<MusicCastSupport>();
        services.AddSingleton<IMusicCastPlayerRegistrar, MusicCastPlayerRegistrar>();
        services.AddTransient<MusicCastDiscoveryService>();
    }
    
    /// <summary>
    /// MusicCast adds no entitlements for any license type.
    /// </summary>
    public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
    {
    }
    
    public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
    {
        var musicCastSupport = pluginServiceProvider.GetRequiredService<MusicCastSupport>();
        await featureManager.Onboard(musicCastSupport);
    }

    public Task InitializeAsync(IServiceProvider pluginServiceProvider)
    {
        var musicCastSupport = pluginServiceProvider.GetRequiredService<MusicCastSupport>();
        
        var audioComponentCapabilitiesResolver = pluginServiceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
        // MusicCastSupport answers capability queries only for MusicCastAudioComponent instances
        // and returns an empty array for others.
        audioComponentCapabilitiesResolver.Register(musicCastSupport);
        
        var ecosystemRegistry = pluginServiceProvider.GetRequiredService<IEcosystemRegistry>();
        ecosystemRegistry.Register(new EcosystemInfo(
            Id: "musiccast",
            DisplayName: "MusicCast",
            BrandKeywords: ["yamaha"],
            Color: AccentColor.FromRgb(26, 112, 80)));

        return Task.CompletedTask;
    }
}
