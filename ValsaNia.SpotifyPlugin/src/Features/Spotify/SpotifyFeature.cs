/*
 * Serves as the entry point the host onboards for Spotify. Activation registers the settings
 * through the dispatcher, tries to restore a saved session, then lets the registrar add or remove
 * the player component. Deactivation removes the settings and unregisters the component by its
 * fixed id. Capabilities and typed presentation utilities are returned only for
 * SpotifyAudioComponent, and other components get empty results.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SpotifyPlugin.Features.Spotify;

internal abstract class SpotifyFeature(
  IServiceProvider services,
  ISpotifyPlayerRegistrar registrar,
  ISpotifyService api,
  ISpotifyPresentation presentation,
  IDispatcherService dispatcher
) : IProvideAudioComponents, IProvideAudioComponentCapabilities
{
  /// <summary>
  /// The registration uses this same id, so DeactivateAsync removes whatever the registrar
  /// registered.
  /// </summary>
  public const string AudioComponentId = "ValsaNia.SpotifyPlugin.Features.Spotify";
  public const string SettingTabId = "spotify";

  public string DisplayName => "Spotify integration";

  public string ProviderId => nameof(SpotifyFeature);

  public async Task ActivateAsync()
  {
    await dispatcher.InvokeAsync( presentation.RegisterSettings );
    // The session is restored before UpdateRegistration runs, so the registrar sees the restored
    // link status.
    await api.TryRestoreSessionAsync();
    registrar.UpdateRegistration();
  }

  public async Task DeactivateAsync()
  {
    await dispatcher.InvokeAsync( presentation.UnregisterSettings );
    services.GetRequiredService<IAudioComponentRegistry>().Unregister( AudioComponentId );
  }

  /// <summary>
  /// Always throws, because this feature is not created from saved devices.
  /// </summary>
  public AudioComponentRegistration CreateDeviceRegistration( FavoriteDevice favorite ) =>
    throw new NotSupportedException( "Spotify uses a linked account, not a saved network device." );

  /// <summary>
  /// The registration argument is ignored, and each call resolves a component from the container.
  /// </summary>
  public IAudioComponent CreateFrom( AudioComponentRegistration registration ) =>
    services.GetRequiredService<SpotifyAudioComponent>();

  public ICapability[] GetCapabilitiesFor( IAudioComponent component ) => component
    is SpotifyAudioComponent spotify ? spotify.Capabilities : [];
}

/// <summary>
/// Provides TImage-typed utilities for the Spotify audio component.
/// </summary>
internal sealed class SpotifyFeature<TImage>(
  IServiceProvider services,
  ISpotifyPlayerRegistrar registrar,
  ISpotifyService api,
  ISpotifyPresentation<TImage> presentation,
  IDispatcherService dispatcher
)
  : SpotifyFeature( services, registrar, api, presentation, dispatcher ),
    IProvideAudioComponentUtilities<TImage>
  where TImage : class
{
  /// <summary>
  /// Uses the TImage-typed presentation that was also passed to the base constructor.
  /// </summary>
  public IEnumerable<IAudioComponentUtility<TImage>> GetUtilitiesFor( IAudioComponent component ) =>
    component is SpotifyAudioComponent ? presentation.GetUtilities() : [];
}
