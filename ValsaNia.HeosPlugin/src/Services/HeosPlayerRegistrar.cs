/*
 * Keeps the audio component registry in step with favorite devices whose provider is
 * "HeosFeature". On each favorites change it diffs those favorites against a dictionary keyed by
 * favorite id. It unregisters entries whose favorite is gone, then creates and registers entries
 * for ids not seen before. Favorites already in the dictionary are left as they are.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Contracts.Presentation;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

class HeosPlayerRegistrar : IHeosPlayerRegistrar
{
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IServiceProvider _serviceProvider;
    private readonly Dictionary<string, HeosAudioComponentRegistration> _registrationsPerFavoriteId = new();

    public HeosPlayerRegistrar(IAudioComponentRegistry audioComponentRegistry, IFavoriteDevicesService favoriteDevicesService, IServiceProvider serviceProvider)
    {
        _audioComponentRegistry = audioComponentRegistry;
        _favoriteDevicesService = favoriteDevicesService;
        _serviceProvider = serviceProvider;

        // The constructor only subscribes and does not call UpdateRegistrations. Favorites that
        // existed beforehand are registered only once UpdateRegistrations runs.
        _favoriteDevicesService.FavoriteDevicesChanged += (_, _) => UpdateRegistrations();
    }

    public void UpdateRegistrations()
    {
        var favoriteDevices = _favoriteDevicesService.GetFavoriteDevices().Where(f => f.Provider == "HeosFeature").ToArray();

        var favoriteDeviceIdsToRemove = _registrationsPerFavoriteId.Keys.Except(favoriteDevices.Select(p => p.Id)).ToArray();

        // Only ids are compared, so a kept favorite whose host name or MAC has changed is not
        // rebuilt.
        var newFavoriteDevices = favoriteDevices.Where(p => !_registrationsPerFavoriteId.ContainsKey(p.Id)).ToArray();

        // Removals run before additions.
        foreach (var deviceId in favoriteDeviceIdsToRemove)
        {
            var registration = _registrationsPerFavoriteId[deviceId];
            _registrationsPerFavoriteId.Remove(deviceId);
            _audioComponentRegistry.Unregister(registration.Id);
        }

        var supportProvider = _serviceProvider.GetRequiredService<HeosSupport>();
        foreach (var device in newFavoriteDevices)
        {
            // A favorite without a host name or MAC throws and stops the loop. Favorites handled
            // earlier in this pass stay registered.
            var hostname = device.HostName ?? throw new InvalidOperationException("HEOS device has no hostname");
            var macAddress = device.MacAddress ?? throw new InvalidOperationException("HEOS device has no MacAddress");
            var registration = new HeosAudioComponentRegistration(
                device.Id,
                supportProvider,
                device.Brand,
                device.ProductName,
                hostname,
                macAddress,
                device.DisplayName,
                new ImageData(device.ProductImageData));
            _registrationsPerFavoriteId[device.Id] = registration;
            _audioComponentRegistry.Register(registration);
        }
    }

    public HeosAudioComponentRegistration GetRegistrationByFavoriteId(string favoriteId)
    {
        // An id with no registration throws KeyNotFoundException from the dictionary indexer.
        return _registrationsPerFavoriteId[favoriteId];
    }
}
