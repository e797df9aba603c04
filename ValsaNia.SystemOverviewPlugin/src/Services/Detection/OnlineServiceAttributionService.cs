using System.Net.Http;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal sealed class OnlineServiceAttributionService : IOnlineServiceAttributionService
{
    // HEOS playback sourceId → BrandName of the corresponding online music service.
    private static readonly IReadOnlyDictionary<long, string> HeosSourceBrands = new Dictionary<long, string>
    {
        [1024] = "Spotify",
        [1356] = "Tidal",
    };

    /// <summary>
    /// Shared across calls; the 4-second timeout bounds each BluOS request, and requests run one
    /// device after another, so a slow device delays the whole loop.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;

    public OnlineServiceAttributionService(
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilities)
    {
        _audioComponentManager = audioComponentManager;
        _capabilities = capabilities;
    }

    public async Task<IReadOnlyList<OnlineServiceAttribution>> AttributeAsync(
        IReadOnlyList<AudioComponentRegistration> audioComponents,
        IReadOnlyList<ManualNodeModel> manualNodes,
        CancellationToken ct)
    {
        var result = new List<OnlineServiceAttribution>();

        // Build a set of active component IDs that are online services
        var onlineServiceIds = _audioComponentManager.ActiveComponents
            .OfType<IOnlineMusicService>()
            .Select(c => c.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Full list of registrations that are online music service software
        var onlineRegs = audioComponents
            .Where(r => r.IsOnlineMusicService || onlineServiceIds.Contains(r.Id))
            .ToList();

        // Without any online service registrations nothing can be attributed, so no device is
        // queried.
        if (onlineRegs.Count == 0)
            return result;

        // --- Local software components: assign to the local machine node ---
        var localMachineNode = manualNodes.FirstOrDefault(m => m.Type is ComputerNodeType c && c.IsLocalMachine);
        // With no local machine node, local software services get no attribution, but device
        // queries still run.
        if (localMachineNode is not null)
        {
            foreach (var reg in onlineRegs.Where(r => r.IsLocalSoftware))
                result.Add(new OnlineServiceAttribution(localMachineNode.Id, reg.Id));
        }

        // --- Network devices: query for offered and currently-playing online services ---
        var deviceRegIds = audioComponents
            .Select(r => r.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var component in _audioComponentManager.ActiveComponents)
        {
            // On cancellation the attributions found so far are returned instead of throwing.
            if (ct.IsCancellationRequested) break;
            // Online service components are attributed as software above; querying them as devices
            // would pair a service with itself.
            if (component is IOnlineMusicService) continue; // skip the app itself
            // Only components that also appear in the passed registrations are queried, so an
            // active component without a registration gets no attribution.
            if (!deviceRegIds.Contains(component.Id)) continue;

            var offeredBrands = await GetOfferedServiceBrandsAsync(component, ct).ConfigureAwait(false);
            if (offeredBrands.Count == 0) continue;

            foreach (var reg in onlineRegs)
            {
                // Matching is by BrandName against the brand set, which ignores case; a
                // registration whose BrandName is not reported by the device is never attributed
                // to it.
                if (offeredBrands.Contains(reg.BrandName))
                    result.Add(new OnlineServiceAttribution(component.Id, reg.Id));
            }
        }

        return result;
    }

    /// <summary>
    /// Queries a device for its currently-offered online music service brands.
    /// Tries API endpoints first, then adds the now-playing source.
    /// </summary>
    private async Task<HashSet<string>> GetOfferedServiceBrandsAsync(
        IAudioComponent component, CancellationToken ct)
    {
        // Case-insensitive so the same brand reported by several sources counts once.
        var brands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Try generic API endpoints
        foreach (var brand in await CheckBluOsServicesAsync(component, ct).ConfigureAwait(false))
            brands.Add(brand);

        foreach (var brand in await CheckHeosSourcesAsync(component, ct).ConfigureAwait(false))
            brands.Add(brand);

        // Also check now-playing source (important when music is currently playing)
        var nowPlayingSource = await CheckNowPlayingSourceAsync(component, ct).ConfigureAwait(false);
        // The now-playing source is added as-is, so it attributes a service only when it equals a
        // registration's BrandName, ignoring case.
        if (!string.IsNullOrEmpty(nowPlayingSource))
            brands.Add(nowPlayingSource);

        return brands;
    }

    /// <summary>BlueOs: GET /Services returns available music services.</summary>
    private static async Task<IReadOnlyList<string>> CheckBluOsServicesAsync(
        IAudioComponent component, CancellationToken ct)
    {
        // Reflect hostname via the Hostname property — avoids referencing the BlueOS component type from a plugin
        var hostname = GetHostnameForComponent(component);
        if (string.IsNullOrEmpty(hostname)) return Array.Empty<string>();

        try
        {
            // Any failure, whether no listener, timeout, non-success status or malformed XML, ends
            // in the catch and yields no brands.
            var xml = await _httpClient.GetStringAsync($"http://{hostname}:11000/Services", ct).ConfigureAwait(false);
            var root = XDocument.Parse(xml).Root;
            return root?.Elements("service")
                .Select(s => s.Attribute("name")?.Value)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .ToList() ?? [];
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>HEOS: GetMusicSources returns available streaming services.</summary>
    private async Task<IReadOnlyList<string>> CheckHeosSourcesAsync(
        IAudioComponent component, CancellationToken ct)
    {
        var brands = new List<string>();
        try
        {
            // Access the HEOS client via reflection so we don't take a hard dependency on the Heos plugin
            var heosClientProp = component.GetType().GetProperty("HeosClient");
            var client = heosClientProp?.GetValue(component);
            if (client is null) return brands;

            var getMusicSourcesMethod = client.GetType().GetMethod("GetMusicSourcesAsync", [typeof(CancellationToken)]);
            if (getMusicSourcesMethod is null) return brands;

            var task = getMusicSourcesMethod.Invoke(client, [ct]) as Task;
            if (task is null) return brands;
            // A failing call rethrows here and falls to the catch, leaving brands empty rather
            // than failing the whole attribution.
            await task.ConfigureAwait(false);

            // Result is IReadOnlyList<MusicSource> — each has SourceId and Available
            var resultProp = task.GetType().GetProperty("Result");
            // Task.Result is read by reflection because the generic result type is not referenced
            // here; the task has already completed, so this does not block.
            if (resultProp?.GetValue(task) is not System.Collections.IEnumerable sources) return brands;

            foreach (var src in sources)
            {
                var srcType = src.GetType();
                // A missing SourceId becomes 0, which matches no HeosSourceBrands key, so such
                // sources are ignored.
                var sourceId = Convert.ToInt64(srcType.GetProperty("SourceId")?.GetValue(src) ?? 0L);
                // A source whose type has no readable Available flag counts as available, so only
                // an explicit false drops it.
                var available = (srcType.GetProperty("Available")?.GetValue(src) as bool?) ?? true;
                if (available && HeosSourceBrands.TryGetValue(sourceId, out var brand))
                    brands.Add(brand);
            }
        }
        catch { }
        return brands;
    }

    /// <summary>Checks now-playing source (covers when music is playing).</summary>
    private async Task<string?> CheckNowPlayingSourceAsync(IAudioComponent component, CancellationToken ct)
    {
        try
        {
            var cap = _capabilities.GetCapability<INowPlayingUpdatesCapability>(component);
            if (cap is null) return null;
            var info = await cap.GetWhatsNowPlaying().ConfigureAwait(false);
            return info?.Source;
        }
        catch { return null; }
    }

    /// <summary>Extracts the Hostname from a component via reflection to avoid type dependencies.</summary>
    private static string? GetHostnameForComponent(IAudioComponent component)
    {
        var prop = component.GetType().GetProperty("Hostname");
        return prop?.GetValue(component) as string;
    }
}
