using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Contracts.Presentation;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using ValsaNia.Features.Spotify.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SpotifyPlugin;

/// <summary>
/// Presentation-neutral integration code for the Spotify plugin.
/// </summary>
public abstract class SpotifyPluginBase : IPlugin
{
  /// <summary>
  /// Gets a value indicating whether this plugin edition supports the platform.
  /// </summary>
  /// <param name="platform">The host platform.</param>
  /// <returns><see langword="true"/> when the edition is valid on the platform.</returns>
  public abstract bool SupportsPlatform( ApplicationPlatform platform );

  /// <summary>
  /// Configures presentation services for this edition.
  /// </summary>
  /// <param name="services">The service collection.</param>
  protected abstract void ConfigurePresentation( IServiceCollection services );

  /// <summary>
  /// Rejects ambiguous service configuration that omits the application platform.
  /// </summary>
  /// <param name="services">The service collection.</param>
  /// <exception cref="InvalidOperationException">Always.</exception>
  public void ConfigureServices( IServiceCollection services ) =>
    throw new InvalidOperationException( "The host must supply its application platform." );

  /// <summary>
  /// Registers services for an edition-validated application platform.
  /// </summary>
  /// <param name="services">The service collection.</param>
  /// <param name="platform">The host platform.</param>
  /// <exception cref="PlatformNotSupportedException">The platform is unsupported.</exception>
  public void ConfigureServices( IServiceCollection services, ApplicationPlatform platform )
  {
    // Fails before anything is added, so an unsupported edition leaves the service collection
    // untouched.
    if ( !SupportsPlatform( platform ) )
      throw new PlatformNotSupportedException(
        $"This Spotify edition does not support {platform}."
      );

    // The edition's presentation services go in first; the shared registrations below then follow
    // them.
    ConfigurePresentation( services );

    // One client instance is shared, so its pipelines and inner HTTP client live as long as the
    // container.
    services.AddSingleton<SpotifyHttpClient>();
    services.AddSingleton<ISpotifyService, SpotifyService>();
    services.AddSingleton<ISpotifyPlayerRegistrar, SpotifyPlayerRegistrar>();
    services.AddSingleton<SpotifySettingsCardViewModel>();
    // Transient, so each call to SpotifyFeature.CreateFrom gets a fresh component instance.
    services.AddTransient<SpotifyAudioComponent>();
  }

  /// <summary>
  /// Spotify contributes no additional entitlements.
  /// </summary>
  public void CompoundEntitlements(
    LicenseTypes licenseType,
    List<Entitlement> entitlements
  )
  {
  }

  /// <summary>
  /// Onboards the Spotify feature.
  /// </summary>
  public async Task RegisterFeatures(
    IServiceProvider pluginServiceProvider,
    IFeatureManager featureManager
  )
  {
    // SpotifyFeature is resolved here but registered by no line in ConfigureServices, so the
    // presentation configuration has to register it.
    var feature = pluginServiceProvider.GetRequiredService<SpotifyFeature>();
    await featureManager.Onboard( feature );
  }

  /// <summary>
  /// Registers plugin-level capability resolvers and ecosystems.
  /// </summary>
  public Task InitializeAsync( IServiceProvider pluginServiceProvider )
  {
    // The same SpotifyFeature instance is both the capability resolver and the audio component
    // provider.
    var feature = pluginServiceProvider.GetRequiredService<SpotifyFeature>();
    pluginServiceProvider
      .GetRequiredService<IAudioComponentCapabilitiesResolver>()
      .Register( feature );
    // The ecosystem id "spotify" matches SpotifyFeature.SettingTabId.
    pluginServiceProvider
      .GetRequiredService<IEcosystemRegistry>()
      .Register(
        new EcosystemInfo(
          "spotify",
          "Spotify",
          ["spotify"],
          AccentColor.FromRgb( 29, 185, 84 )
        )
      );

    // All registration is synchronous, so the work is already done when the task returns.
    return Task.CompletedTask;
  }
}
