/*
 * Keeps the host's audio component registry in step with the favorites that belong to the
 * MusicCast provider. UpdateRegistrations compares those favorites with a dictionary keyed by
 * favorite ID, unregisters entries whose favorite is gone and registers new ones. It runs when
 * MusicCastSupport activates and on every FavoriteDevicesChanged event, which the constructor
 * subscribes to.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Presentation;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;

internal class MusicCastPlayerRegistrar : IMusicCastPlayerRegistrar
{
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Holds one registration per favorite ID. Each registration's ID is the favorite ID, and that
    /// ID is what Unregister is later called with.
    /// </summary>
    private readonly Dictionary<string, MusicCastAudioComponentRegistration> _registrationsPerFavoriteId = [];

    public MusicCastPlayerRegistrar(IAudioComponentRegistry audioComponentRegistry, IFavoriteDevicesService favoriteDevicesService, IServiceProvider serviceProvider)
    {
        _audioComponentRegistry = audioComponentRegistry;
        _favoriteDevicesService = favoriteDevicesService;
        _serviceProvider = serviceProvider;
        
        _favoriteDevicesService.FavoriteDevicesChanged += (_, _) => UpdateRegistrations();
    }

    public void UpdateRegistrations()
    {
        // Get favorites
        var favorites = _favoriteDevicesService.GetFavoriteDevices().Where(f => f.Provider == MusicCastSupport.MusicCastProviderId).ToArray();
        
        // Only IDs are compared, so a favorite that is already tracked stays as it is even if its
        // other fields changed.
        var obsoleteFavorites = _registrationsPerFavoriteId.Keys.Except(favorites.Select(p => p.Id)).ToArray();
        var toAdd = favorites.Where(p => !_registrationsPerFavoriteId.ContainsKey(p.Id)).ToArray();
        
        // Unregister old ones
        foreach (var obsoleteFavorite in obsoleteFavorites)
        {
            var registration = _registrationsPerFavoriteId[obsoleteFavorite];
            _registrationsPerFavoriteId.Remove(obsoleteFavorite);
            _audioComponentRegistry.Unregister(registration.Id);
        }
        
        // Resolved lazily because MusicCastSupport takes this registrar in its constructor, and
        // injecting it here would form a cycle.
        var musicCastSupport = _serviceProvider.GetRequiredService<MusicCastSupport>();

        // Register new ones
        foreach (var favorite in toAdd)
        {
            // A favorite without a host or MAC throws and ends the loop. Favorites registered
            // before it in the same pass stay registered.
            var hostName = favorite.HostName ?? throw new InvalidOperationException("MusicCast device has no hostname");
            var macAddress = favorite.MacAddress ?? throw new InvalidOperationException("MusicCast device has no MacAddress");
            var registration = new MusicCastAudioComponentRegistration(
                id: favorite.Id,
                provider: musicCastSupport,
                brandName: favorite.Brand,
                modelName: favorite.ProductName,
                hostname: hostName,
                macAddress: macAddress,
                displayName: favorite.DisplayName,
                icon: string.IsNullOrEmpty(favorite.ProductImageData) ? null : new ImageData(favorite.ProductImageData)
            );
            _registrationsPerFavoriteId[favorite.Id] = registration;
            _audioComponentRegistry.Register(registration);
        }
    }

    public MusicCastAudioComponentRegistration GetRegistrationByFavoriteId(string favoriteId)
    {
        // Throws KeyNotFoundException for an ID that is not currently registered.
        return _registrationsPerFavoriteId[favoriteId];
    }
}
