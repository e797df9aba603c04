using System.Linq;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Infrastructure;
using ValsaNia.Contracts.Infrastructure.DataManagement;
using ValsaNia.Contracts.Infrastructure.Filesystem;
using ValsaNia.Contracts.Infrastructure.Layout;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.Plugins;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SpotifyPlugin.Infrastructure;

/// <summary>
/// Service registration for Spotify plugin
/// </summary>
class SpotifyServiceRegistration : IServiceRegistration
{
    /// <summary>
    /// Register Spotify plugin services
    /// </summary>
    public void AddServices(ServiceCollection services)
    {
        // Feature - register as singleton (discoverable via IEnumerable<IFeature>)
        services.AddSingleton<IFeature, SpotifyFeature>();

        // Delivers audio component capabilities
        services.AddSingleton<IProvideAudioComponentCapabilities>(provider =>
            provider.GetRequiredService<SpotifyFeature>());

        // Concrete type for typed access
        services.AddSingleton<SpotifyFeature>(provider => 
            provider.GetRequiredService<IEnumerable<IFeature>>().OfType<SpotifyFeature>().Single());

        // Services - singletons for shared state
        services.AddSingleton<ISpotifyService, SpotifyService>();
        // Singletons here so every feature, capability and control resolving these interfaces
        // shares one auth session and one registrar; transient registration would give each
        // consumer its own unauthenticated instance.
        services.AddSingleton<ISpotifyPlayerRegistrar, SpotifyPlayerRegistrar>();

        // Controls - transient (created per view)
        services.AddTransient<SpotifySettingsCard>();

        // Audio Components - transient (factory creates new instances)
        services.AddTransient<SpotifyAudioComponent>();
    }
}
