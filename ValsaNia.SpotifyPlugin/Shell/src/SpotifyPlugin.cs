/*
 * Serves as the plugin entry point: it adds the Spotify services to dependency injection, onboards
 * the feature, and registers it with the host's capability resolver and ecosystem registry.
 * ConfigureServices has to run before RegisterFeatures and InitializeAsync, because both of those
 * resolve the same singleton SpotifyFeature.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using System.Windows.Media;
using ISpotifyPlayerRegistrar = ValsaNia.Features.Spotify.Services.ISpotifyPlayerRegistrar;

namespace ValsaNia.SpotifyPlugin
{
    public class SpotifyPlugin : IPlugin
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // TryAdd keeps any TimeProvider the host has already registered and uses the system
            // clock only if there is none.
            services.TryAddSingleton(TimeProvider.System);

            services.AddSingleton<SpotifyFeature>();

            services.AddSingleton<SpotifyHttpClient>();
            services.AddSingleton<ISpotifyService, SpotifyService>();
            services.AddSingleton<ISpotifyPlayerRegistrar, SpotifyPlayerRegistrar>();
            services.AddSingleton<SpotifySettingsCardViewModel>();

            // This is transient, so each resolution, as in SpotifyFeature.CreateFrom, builds a new
            // component, unlike the singletons above.
            services.AddTransient<SpotifyAudioComponent>();
        }

        /// <summary>
        /// No entitlements are added for any license type.
        /// </summary>
        public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
        {
        }

        public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
        {
            var spotify = pluginServiceProvider.GetRequiredService<SpotifyFeature>();

            await featureManager.Onboard(spotify);
        }

        public Task InitializeAsync(IServiceProvider pluginServiceProvider)
        {
            var spotify = pluginServiceProvider.GetRequiredService<SpotifyFeature>();

            pluginServiceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>()
                .Register(spotify);

            // Registers an ecosystem keyed "spotify" with a display name, a single-entry alias
            // list and the fixed colour RGB 29, 185, 84.
            pluginServiceProvider.GetRequiredService<IEcosystemRegistry>()
                .Register(new EcosystemInfo("spotify", "Spotify", ["spotify"], Color.FromRgb(0x1D, 0xB9, 0x54)));

            return Task.CompletedTask;
        }
    }
}
