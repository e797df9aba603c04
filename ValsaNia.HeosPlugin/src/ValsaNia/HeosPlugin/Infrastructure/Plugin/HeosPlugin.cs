using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.HeosPlugin.Features.HeosSupport;
#if WINDOWS
using ValsaNia.HeosPlugin.Features.HeosSupport.Controls.Settings;
using ValsaNia.Features.Settings.Services;
#endif
using ValsaNia.HeosPlugin.Features.HeosSupport.Services;
using ValsaNia.Contracts.Presentation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.HeosPlugin.Infrastructure.Plugin
{
    /// <summary>
    /// Plugin entry point. ConfigureServices registers the types, RegisterFeatures onboards the
    /// HEOS feature, and InitializeAsync hooks that same feature into the host registries.
    /// </summary>
    public class HeosPlugin : IPlugin
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Register the HEOS feature so it can be resolved via DI
            services.AddSingleton<HeosSupport>();

            // Singletons, so HeosSupport, the settings card and the components share one
            // registrar, account store, sign-in coordinator and interceptor.
            services.AddSingleton<IHeosPlayerRegistrar, HeosPlayerRegistrar>();

            // Stores the user's HEOS account credentials.
            services.AddSingleton<HeosAccountService>();

            services.AddSingleton<IHeosSignInCoordinator, HeosSignInCoordinator>();

#if WINDOWS
            services.AddSingleton<HeosFavoriteDeviceAddInterceptor>();
#endif

            // Transient, but HeosSupport is a singleton and receives one instance at construction,
            // which it keeps for its whole lifetime.
            services.AddTransient<HeosDiscoveryService>();

            // Transient, so each ActivateAsync builds a new settings card rather than reusing an
            // earlier one.
#if WINDOWS
            services.AddTransient<HeosSettingsCard>();
#endif
        }

        public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
        {
            // Only trial licences (the tier of the 14-day trial, Essentials) receive the HEOS
            // entitlement. Any other licence type adds nothing, so IsEntitled returns false for it.
            if (licenseType == LicenseTypes.Essentials)
            {
                entitlements.Add(new HeosEntitlement(value: true));
            }
        }

        public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
        {
            var heosFeature = pluginServiceProvider.GetRequiredService<HeosSupport>();
            await featureManager.Onboard(heosFeature);
        }

        public Task InitializeAsync(IServiceProvider pluginServiceProvider)
        {
            // Resolves the same singleton that RegisterFeatures onboarded, so one instance acts as
            // both the feature and the capabilities provider.
            var heosFeature = pluginServiceProvider.GetRequiredService<HeosSupport>();

            var capabilitiesResolver = pluginServiceProvider
                .GetRequiredService<IAudioComponentCapabilitiesResolver>();
            capabilitiesResolver.Register(heosFeature);

#if WINDOWS
            var addDeviceInterceptor = pluginServiceProvider.GetRequiredService<HeosFavoriteDeviceAddInterceptor>();
            // The interceptor is the shared singleton, not a new copy.
            pluginServiceProvider.GetRequiredService<IFavoriteDeviceAddInterceptorRegistry>().Register(addDeviceInterceptor);
#endif

            // Enables discovery and manual adding of HEOS devices.
            pluginServiceProvider.GetRequiredService<IEcosystemRegistry>().Register(
                new EcosystemInfo(
                    Id: "heos",
                    DisplayName: "HEOS",
                    BrandKeywords: ["denon", "marantz"],
                    Color: AccentColor.FromRgb(0xC0, 0x4C, 0x24))
            );

            return Task.CompletedTask;
        }
    }
}
