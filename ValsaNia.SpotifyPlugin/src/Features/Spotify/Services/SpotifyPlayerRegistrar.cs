/*
 * Keeps the Spotify music-player component in the audio component registry matched to the account
 * link. Whenever the service raises AuthenticationChanged, or UpdateRegistration is called
 * directly, the component is unregistered if the status is NotLinked and registered otherwise.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

/// <summary>
/// Shared implementation of the Spotify player registrar.
/// </summary>
internal class SpotifyPlayerRegistrar : ISpotifyPlayerRegistrar
{
  /// <summary>
  /// Created on first use and then reused, so Register and Unregister always refer to the same Id.
  /// </summary>
  private SpotifyAudioComponentRegistration? _playerRegistration;

  private readonly ISpotifyService _spotifyService;
  private readonly IAudioComponentRegistry _audioComponentRegistry;
  private readonly IServiceProvider _serviceProvider;

  public SpotifyPlayerRegistrar(
    ISpotifyService spotifyService,
    IAudioComponentRegistry audioComponentRegistry,
    IServiceProvider serviceProvider
  )
  {
    _spotifyService = spotifyService;
    _audioComponentRegistry = audioComponentRegistry;
    _serviceProvider = serviceProvider;
    _spotifyService.AuthenticationChanged += OnAuthenticationChanged;
  }

  public void UpdateRegistration()
  {
    if ( _playerRegistration == null )
    {
      // Create the player registration directly here.
      var feature = _serviceProvider.GetRequiredService<SpotifyFeature>();
      _playerRegistration = new SpotifyAudioComponentRegistration( feature );
    }

    // Update the registered player component,
    // removing it if the user is no longer logged in,
    if ( _spotifyService.Status == SpotifyServiceStatus.NotLinked )
      _audioComponentRegistry.Unregister( _playerRegistration.Id );
    else
      _audioComponentRegistry.Register( _playerRegistration );
  }

  private void OnAuthenticationChanged( object? sender, bool e ) => UpdateRegistration();
}
