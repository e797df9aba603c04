/*
 * Discovers HEOS players on the local network and builds registrations for them, either from an
 * SSDP search or from a single address the user entered. A discovery pass sends one SSDP search,
 * then handles every response concurrently: it filters out non-HEOS replies, handles each IP only
 * once, fetches the device description, rejects loopback claims from remote senders, and resolves
 * a MAC address. A response becomes a HeosAudioComponentRegistration only when a MAC is found.
 * Both paths build the component id from manufacturer, model and MAC, so the same player gets the
 * same id whichever way it was found.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Network;
using ValsaNia.Contracts.Infrastructure.Network.Discovery;
using ValsaNia.Contracts.Utilities;
using ValsaNia.HeosClient.Discovery;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

/// <summary>
/// Implements device discovery for HEOS players with MAC resolution.
/// Discovers players via SSDP, resolves MAC addresses, and creates AudioComponent instances.
/// IAudioComponentDiscoveryService implementation.
/// </summary>
internal class HeosDiscoveryService : IAudioComponentDiscoveryService, IManualAudioComponentDiscoveryService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly INetworkService _networkService;
    private readonly ISsdpDiscoveryService _ssdpDiscoveryService;
    private readonly ILogger<HeosDiscoveryService>? _logger;

    /// <summary>
    /// Initializes a new instance of HeosDiscoveryService.
    /// </summary>
    public HeosDiscoveryService(
        IServiceProvider serviceProvider,
        INetworkService networkService,
        ISsdpDiscoveryService ssdpDiscoveryService,
        ILogger<HeosDiscoveryService>?
 logger = null)
    {
        _serviceProvider = serviceProvider;
        _networkService = networkService;
        _ssdpDiscoveryService = ssdpDiscoveryService;
        _logger = logger;
    }

    /// <summary>
    /// Starts device discovery operation for HEOS players.
    /// Uses SSDP to discover players, resolves MAC from IP, and creates registrations.
    /// </summary>
    public async Task StartNewDiscoveryAsync(
        Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound,
        Action<IAudioComponentDiscoveryService> onCompleted,
        CancellationToken ct)
    {
        var heosSupport = _serviceProvider.GetRequiredService<HeosSupport>();
        try
        {
            // Used as a thread-safe set of IPs already handled, because the per-response tasks
            // below run concurrently. Keys compare case-insensitively.
            var discoveredAddresses = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            var searchRequest = new SsdpSearchRequest(
                "urn:schemas-denon-com:device:ACT-Denon:1",
                TimeSpan.FromSeconds(5),
                3);
            var responses = await _ssdpDiscoveryService.SearchAsync(searchRequest, ct);

            // Each response is handled in its own task. An exception from any of them surfaces
            // through WhenAll into the catch blocks below. onComponentFound is called in
            // completion order, not response order.
            await Task.WhenAll(responses.Select(async response =>
            {
                var remote = response.RemoteEndPoint;
                var responseText = response.ResponseText;

                if (!HeosDiscovery.IsHeosSsdpResponse(responseText))
                    return;

                var ipAddress = remote.Address.ToString();

                // The IP is claimed before the description is fetched. If that first attempt
                // yields no device or no MAC, later responses from the same IP are still skipped
                // in this pass.
                if (!discoveredAddresses.TryAdd(ipAddress, 0))
                    return;

                var device = await HeosDiscovery.GetDeviceFromSsdpResponseAsync(responseText, ipAddress, ct);
                if (device is null)
                    return;

                // A player may only describe itself as loopback when its response
                // actually came from this machine.
                if (IsLoopbackAddress(device.IpAddress) && !IsLoopbackEndPointAddress(remote.Address))
                    return;

                // Players without a resolvable MAC are dropped, because the MAC is part of the
                // component id.
                var macAddress = await ResolveMacAddressAsync(device);
                if (string.IsNullOrEmpty(macAddress))
                    return;

                var manufacturer = device.Manufacturer;
                var modelName = device.ModelName;
                var friendlyName = device.FriendlyName;
                // The same inputs as in FindByAddressAsync, so a player found by search and by
                // address gets an equal id.
                var componentId = AudioComponentIdGenerator.Generate(manufacturer, modelName, macAddress);

                var registration = new HeosAudioComponentRegistration(
                    id: componentId,
                    provider: heosSupport,
                    brandName: manufacturer,
                    modelName: modelName,
                    hostname: device.IpAddress,
                    macAddress: macAddress,
                    displayName: friendlyName);

                _logger?.LogInformation(
                    "Audio component discovered - Ecosystem: '{Ecosystem}', Brand: '{Brand}', Model: '{Model}'",
                    registration.EcosystemLabel ?? "Unknown",
                    registration.BrandName,
                    registration.ModelName);

                onComponentFound(this, registration);
            }));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal cancellation
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "HEOS device discovery failed.");
        }

        // Runs after the try, so it is reached whether discovery finished, was cancelled through
        // ct, or threw inside the try. It is not reached if resolving HeosSupport above throws.
        onCompleted(this);
    }

    /// <summary>
    /// The desktop's manual add and connection check: identifies the player at an address from
    /// its UPnP description, with the same id and MAC rules as discovery.
    /// </summary>
    public async Task<AudioComponentRegistration?> FindByAddressAsync(string address, CancellationToken cancellationToken)
    {
        var device = await HeosDiscovery.GetDeviceAsync(address, cancellationToken);
        // The MAC lookup is attempted only when a device description was obtained. A missing
        // device or an empty MAC both give null.
        var macAddress = device is null ? null : await ResolveMacAddressAsync(device);
        if (device is null || string.IsNullOrEmpty(macAddress))
            return null;

        return new HeosAudioComponentRegistration(
            id: AudioComponentIdGenerator.Generate(device.Manufacturer, device.ModelName, macAddress),
            provider: _serviceProvider.GetRequiredService<HeosSupport>(),
            brandName: device.Manufacturer,
            modelName: device.ModelName,
            hostname: device.IpAddress,
            macAddress: macAddress,
            displayName: device.FriendlyName);
    }

    /// <summary>
    /// For a parsable loopback IP with a non-blank SSDP-supplied MAC, that MAC is returned
    /// directly. Every other case, including loopback without a MAC, goes to the network service
    /// lookup by IP.
    /// </summary>
    internal Task<string?> ResolveMacAddressAsync(HeosDiscoveredDevice device)
    {
        // When HEOS reports its own IP as loopback, trust the MAC HEOS supplied
        // in the SSDP response instead of looking it up.
        if (System.Net.IPAddress.TryParse(device.IpAddress, out var parsedIp)
            && System.Net.IPAddress.IsLoopback(parsedIp)
            && !string.IsNullOrWhiteSpace(device.MacAddress))
        {
            return Task.FromResult<string?>(device.MacAddress);
        }

        return _networkService.DetectMacAddressAsync(device.IpAddress);
    }

    private static bool IsLoopbackAddress(string? address)
    {
        // A null or unparsable address counts as not loopback.
        return System.Net.IPAddress.TryParse(address, out var parsed) && IsLoopbackEndPointAddress(parsed);
    }

    private static bool IsLoopbackEndPointAddress(System.Net.IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return System.Net.IPAddress.IsLoopback(address);
    }
}
