/*
 * Lists the audio ecosystems a desktop user can connect to and runs device discovery across them.
 * Each ecosystem is a fixed record whose Id is matched against the ProviderId of active
 * audio-component features, and no provider is visible while the license provider returns no
 * license. Identifying by address uses one provider's manual discovery service, while scanning
 * runs every provider's discovery services concurrently and merges their results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.AudioComponents.Controls;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Desktop.Devices;

internal sealed record DesktopEcosystem(string Id, string Name, DeviceConnectionHelpTopic Help)
{
    public static readonly DesktopEcosystem BluOS = new("BluOSFeature", "BluOS", DeviceConnectionHelpTopic.BluOS);
    public static readonly DesktopEcosystem Heos = new("HeosFeature", "HEOS", DeviceConnectionHelpTopic.Heos);
    public static readonly DesktopEcosystem MusicCast = new("MusicCastFeature", "MusicCast", DeviceConnectionHelpTopic.MusicCast);

    public override string ToString() => Name;
}

internal sealed class DesktopEcosystems(IFeatureManager features, DesktopLicenseProvider license, ILogger<DesktopEcosystems> logger)
{
    private static readonly DesktopEcosystem[] Supported = [DesktopEcosystem.BluOS, DesktopEcosystem.Heos, DesktopEcosystem.MusicCast];

    /// <summary>
    /// Recomputed on every access, so Available, FindProvider and ScanAsync each query the license
    /// and active features afresh.
    /// </summary>
    private IProvideAudioComponents[] Providers => license.GetCurrentLicense() is null ? [] : features.GetAllActiveFeatures().OfType<IProvideAudioComponents>().ToArray();
    public DesktopEcosystem[] Available => Supported.Where(item => Providers.Any(p => p.ProviderId == item.Id)).ToArray();

    public IProvideAudioComponents? FindProvider(string id) => Providers.FirstOrDefault(provider => provider.ProviderId == id);
    public IProvideAudioComponents GetProvider(string id) => FindProvider(id) ?? throw new InvalidOperationException("This ecosystem is unavailable. Check your licence and installed plugins.");
    /// <summary>
    /// Throws if the provider is not an IProvideDiscoveryServices or has zero or several manual
    /// discovery services.
    /// </summary>
    public Task<AudioComponentRegistration> IdentifyAsync(string id, string address, CancellationToken token) =>
        ((IProvideDiscoveryServices)GetProvider(id)).GetAllAudioComponentDiscoveryServices().OfType<IManualAudioComponentDiscoveryService>().Single().FindByAddressAsync(address, token);

    public async Task<IReadOnlyList<AudioComponentRegistration>> ScanAsync(CancellationToken token, IProgress<AudioComponentRegistration>? results = null)
    {
        // Keyed by provider and device id, so a device reported repeatedly is stored and reported
        // once, the first report winning.
        var found = new ConcurrentDictionary<(string Provider, string Id), AudioComponentRegistration>();
        await Task.WhenAll(Providers.OfType<IProvideDiscoveryServices>()
            .SelectMany(item => item.GetAllAudioComponentDiscoveryServices())
            .Select(async service =>
            {
                // A failing service is logged and skipped so the others keep scanning; after
                // cancellation its exception propagates instead.
                try
                {
                    await service.StartNewDiscoveryAsync((_, device) => { if (found.TryAdd((device.Provider.ProviderId, device.Id), device)) results?.Report(device); }, _ => { }, token);
                }
                catch (Exception e) when (!token.IsCancellationRequested) { logger.LogWarning(e, "Discovery failed for {Service}.", service.GetType().Name); }
            }));
        // Throws rather than returning a partial list once cancelled.
        token.ThrowIfCancellationRequested();
        // Provider id breaks ties when ecosystems report the same display name.
        return found.Values.OrderBy(item => item.DisplayName).ThenBy(item => item.Provider.ProviderId).ToArray();
    }
}
