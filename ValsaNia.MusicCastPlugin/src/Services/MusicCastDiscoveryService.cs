/*
 * Finds MusicCast devices in two ways: an SSDP search for media renderers that reports each new
 * device through a callback, and a direct lookup of one host entered by the user. Both paths end
 * in CreateRegistrationAsync, which needs a MAC address. MusicCastSupport is resolved at call time
 * because it takes this service in its constructor, and injecting it back would form a cycle.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Network;
using ValsaNia.Contracts.Infrastructure.Network.Discovery;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastClient.Discovery;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;

internal class MusicCastDiscoveryService(IServiceProvider serviceProvider,
        INetworkService networkService, ISsdpDiscoveryService ssdpDiscoveryService,
        ILogger<MusicCastDiscoveryService>? logger = null) :
    IManualAudioComponentDiscoveryService 
{
    public async Task StartNewDiscoveryAsync(Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound, 
        Action<IAudioComponentDiscoveryService> onCompleted, 
        CancellationToken ct)
    {
        // Resolved outside the try block, so a failure to resolve it propagates and onCompleted is
        // not called.
        var musicCastSupport = serviceProvider.GetRequiredService<MusicCastSupport>();
        try
        {
            // Disposed only after Task.WhenAll finishes, so no response handler is still using it.
            using var discovery = new MusicCastDiscovery(logger);
            // Used as a concurrent set. The keys are case-insensitive, so IDs that differ only in
            // letter case count as one device.
            var discoveredDevices = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            await Task.WhenAll((await ssdpDiscoveryService.SearchAsync(
                    new SsdpSearchRequest(
                        "urn:schemas-upnp-org:device:MediaRenderer:1",
                        TimeSpan.FromSeconds(5),
                        3),
                    ct))
                .Select(async response =>
                {
                    var device = await discovery.GetDeviceFromSsdpResponseAsync(response.ResponseText, response.RemoteEndPoint.Address.ToString(), ct);
                    if (device is null)
                    {
                        return;
                    }
                    // Devices without a unique ID are deduplicated by IP. TryAdd lets only the
                    // first response per key through, so a device that answers several times is
                    // reported once.
                    var uniqueId = device.UniqueId ?? device.IpAddress;
                    if (!discoveredDevices.TryAdd(uniqueId, 0))
                    {
                        return;
                    }
                    
                    var audioComponentRegistration = await CreateRegistrationAsync(device, musicCastSupport);
                    if (audioComponentRegistration is not null)
                    {
                        var ecoLabel = audioComponentRegistration.EcosystemLabel ?? "Unknown";
                        var brand = audioComponentRegistration.BrandName;
                        var model = audioComponentRegistration.ModelName;
                        logger?.LogInformation($"Audio component discovered - Ecosystem: '{ecoLabel}', Brand: '{brand}', Model: '{model}'");
                        onComponentFound(this, audioComponentRegistration);
                    }
                }));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Discovery was cancelled, exit gracefully
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed so that onCompleted still runs. This
            // includes a cancellation that was not requested through ct.
            logger?.LogError(ex, "MusicCast device discovery failed.");
        }
        
        onCompleted(this);
    }
    public async Task<AudioComponentRegistration?> FindByAddressAsync(string address, CancellationToken token)
    {
        // The input is parsed as the authority of an http URI, so only "host" or "host:port"
        // passes. For example, "receiver:8080/setup" has AbsolutePath "/setup" and is rejected.
        // Input with user info, a query or a fragment is rejected too.
        if (!Uri.TryCreate("http://" + address, UriKind.Absolute, out var endpoint) ||
            endpoint.UserInfo.Length != 0 ||
            endpoint.AbsolutePath != "/" ||
            endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0)
        {
            throw new ArgumentException("Enter a MusicCast hostname or IP address.", nameof(address));
        }

        using var client = new MusicCast(address);
        // A null reply and a blank model name are both treated as no MusicCast device at this
        // address.
        var info = await client.GetDeviceInfoAsync(token)
            ?? throw new IOException("No MusicCast device identified itself at this address.");
        if (string.IsNullOrWhiteSpace(info.ModelName))
        {
            throw new IOException("No MusicCast device identified itself at this address.");
        }

        string? name = null;
        try
        {
            // The network name is optional. A failure is logged and ignored unless cancellation
            // was requested, in which case the exception propagates.
            var network = await client.GetNetworkStatusAsync(token);
            if (network.TryGetProperty("network_name", out var networkName)) name = networkName.GetString();
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            logger?.LogDebug(ex, "MusicCast network name is unavailable. Using the reported model.");
        }

        // IpAddress keeps only the host while ControlHost keeps the port, so "receiver:8080" gives
        // "receiver" and "receiver:8080". If no network name was found, the model name is used as
        // the name.
        var device = new MusicCastDiscoveredDevice
        {
            IpAddress = endpoint.Host,
            ControlHost = endpoint.Authority,
            Manufacturer = "Yamaha Corporation",
            ModelName = info.ModelName,
            FriendlyName = string.IsNullOrWhiteSpace(name) ? info.ModelName : name,
            MacAddress = MusicCastDiscovery.NormalizeMacAddress(info.DeviceId)
        };

        var musicCastSupport = serviceProvider.GetRequiredService<MusicCastSupport>();
        // Unlike in discovery, where such a device is skipped, a missing MAC address here is an
        // error for the caller.
        return await CreateRegistrationAsync(device, musicCastSupport) ?? throw new IOException("Could not determine the MusicCast device's MAC address.");
    }
    private async Task<MusicCastAudioComponentRegistration?> CreateRegistrationAsync(MusicCastDiscoveredDevice device, MusicCastSupport provider)
    {
        // The network service is asked only when the device reported no MAC address. A blank
        // result from either source rejects the device.
        var macAddress = device.MacAddress
                         ?? await networkService.DetectMacAddressAsync(device.IpAddress);

        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return null;
        }
        
        // Only this one manufacturer string is shortened to a brand name; any other is used as
        // given.
        var brandName = device.Manufacturer == "Yamaha Corporation" ? "Yamaha" : device.Manufacturer;
        
        // The ID is built from manufacturer, model and MAC. The hostname prefers ControlHost, so a
        // port given to FindByAddressAsync is kept.
        return new MusicCastAudioComponentRegistration(
            id: AudioComponentIdGenerator.Generate(device.Manufacturer, device.ModelName, macAddress),
            provider: provider,
            brandName: brandName,
            modelName: device.ModelName,
            hostname: device.ControlHost ?? device.IpAddress,
            macAddress: macAddress,
            displayName: device.FriendlyName,
            icon: null);
    }
}
