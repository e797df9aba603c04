/*
 * Keeps the audio component registry in step with the user's favorite devices whose provider is
 * "BluOSFeature". UpdateRegistrations runs on demand and again each time the favorites service
 * raises FavoriteDevicesChanged. It compares current favorites with the registrations kept by
 * favorite Id, unregisters those no longer listed, and registers a new
 * BluOSAudioComponentRegistration for each newly listed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Presentation;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;

internal class BluOSPlayerRegistrar : IBluOSPlayerRegistrar
{
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    /// <summary>
    /// Holds exactly what this registrar has registered, keyed by favorite Id, so removals can find
    /// the registration to unregister.
    /// </summary>
    private readonly Dictionary<string, BluOSAudioComponentRegistration> _registrationsPerFavoriteId = [];
    private readonly IServiceProvider _serviceProvider;

    public BluOSPlayerRegistrar(IAudioComponentRegistry audioComponentRegistry, IFavoriteDevicesService favoriteDevicesService, IServiceProvider serviceProvider)
    {
        _audioComponentRegistry = audioComponentRegistry;
        _favoriteDevicesService = favoriteDevicesService;
        _serviceProvider = serviceProvider;
        _favoriteDevicesService.FavoriteDevicesChanged += (s, e) => UpdateRegistrations();
    }

    public void UpdateRegistrations()
    {
        var currentList = _favoriteDevicesService.GetFavoriteDevices().Where(f => f.Provider == "BluOSFeature").ToArray();
        // Only Ids are compared, so a favorite whose hostname or other details change under the
        // same Id is not re-registered.
        var idsToRemove = _registrationsPerFavoriteId.Keys.Except(currentList.Select(p => p.Id)).ToArray();
        var missingDevices = currentList.Where(p => !_registrationsPerFavoriteId.ContainsKey(p.Id)).ToArray();

        foreach (var id in idsToRemove)
        {
            var registration = _registrationsPerFavoriteId[id];
            _registrationsPerFavoriteId.Remove(id);
            _audioComponentRegistry.Unregister(registration.Id);
        }
 
        // Resolved once per update, even when nothing needs adding.
        var bluPlayerProvider = _serviceProvider.GetRequiredService<BluOSSupport>();
        foreach (var newForavorite  in missingDevices)
        {
            // A favorite missing its hostname or MAC address throws; favorites handled earlier in
            // this loop stay registered and later ones are not processed.
            var hostname = newForavorite.HostName ?? throw new InvalidOperationException("BluOS device has no hostname");
            var macAddress = newForavorite.MacAddress ?? throw new InvalidOperationException("BluOS device has no MacAddress");
            var registration = new BluOSAudioComponentRegistration(
                    newForavorite.Id,
                    bluPlayerProvider,
                    newForavorite.Brand,
                    newForavorite.ProductName,
                    hostname,
                    macAddress,
                    newForavorite.DisplayName,
                    string.IsNullOrEmpty(newForavorite.ProductImageData) ? null : new ImageData(newForavorite.ProductImageData));

            // Recorded before Register, so the removal path can later find this registration by
            // favorite Id.
            _registrationsPerFavoriteId[newForavorite.Id] = registration;
            _audioComponentRegistry.Register(registration);
        }
    }
}
