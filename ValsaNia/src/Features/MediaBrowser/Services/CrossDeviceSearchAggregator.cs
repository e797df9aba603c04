using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Fans out a Search query across every Connected Device that exposes ISearchCapability and aggregates the results.
/// Each device gets 5s before being dropped from the aggregate. Cancellation tokens flow through so
/// in-flight queries respect keystroke-driven supersession.
/// </summary>
internal class CrossDeviceSearchAggregator
{
    /// <summary>Default per-device deadline. Search is interactive so this must feel snappy.</summary>
    private static readonly TimeSpan PerDeviceTimeout = TimeSpan.FromSeconds(5);

    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    /// <summary>
    /// Create with the manager (used to enumerate Connected Devices) and the capability resolver (used to find ISearchCapability per device).
    /// </summary>
    /// <param name="audioComponentManager">Service for enumerating Devices.</param>
    /// <param name="capabilitiesProvider">Service for resolving a Device's capabilities.</param>
    public CrossDeviceSearchAggregator(IAudioComponentManager audioComponentManager,
                                       IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _audioComponentManager = audioComponentManager;
        _capabilitiesProvider = capabilitiesProvider;
    }

    /// <summary>
    /// Query every Connected Device that supports search and concatenate the per-device results in category order.
    /// Each device's sub-list (Tracks/Albums/Artists/Playlists) is concatenated across devices -- callers don't see
    /// any cross-device de-dup or merge, since the user's Source is what owns identity. Devices without ISearchCapability
    /// are skipped silently; per-device failures (timeouts, exceptions) contribute an empty result rather than throwing
    /// so the other devices' results are still shown.
    /// </summary>
    /// <param name="query">Verbatim user query.</param>
    /// <param name="cancellationToken">Token from the keystroke-debounce coordinator.</param>
    public async Task<SearchResults> SearchAsync(string query, CancellationToken cancellationToken, ISet<string>? excludedDeviceIds = null, SearchResultTypeFilter filter = SearchResultTypeFilter.All)
    {
        // Taken once per call; a device that connects while the search is running is not included
        // in this result.
        IAudioComponent[] connectedDevices = _audioComponentManager.ActiveComponents;

        List<Task<SearchResults>> perDeviceTasks = new();
        foreach (IAudioComponent device in connectedDevices)
        {
            // Only consider devices that are actually reachable right now. Firing HTTP at a device that isn't
            // Connected wastes the per-device deadline and adds latency to the results from the devices that did respond.
            if (device.Status != AudioComponentStatus.Connected) continue;
            // Caller-supplied exclusion -- used by the Online Services picker so the same Source doesn't appear in
            // both the local aggregate and the dedicated picker tabs.
            if (excludedDeviceIds is not null && excludedDeviceIds.Contains(device.Id)) continue;

            // A capability is looked up per device on each search, so a device that gains or loses
            // search support is picked up on the next query.
            ISearchCapability? capability = _capabilitiesProvider.GetCapabilitiesFor(device).FindCapability<ISearchCapability>();
            if (capability is null) continue;

            // Every task is started here before anything is awaited, so devices are queried in
            // parallel and the total wait is bounded by the slowest device, at most about 5s.
            perDeviceTasks.Add(SearchWithTimeout(capability, query, filter, cancellationToken));
        }

        // With no eligible device, this returns an empty result without awaiting anything.
        if (perDeviceTasks.Count == 0)
        {
            return new SearchResults();
        }

        // This never faults, because each task catches its own failures; a cancelled query also
        // ends up as an empty result rather than an exception.
        SearchResults[] settled = await Task.WhenAll(perDeviceTasks).ConfigureAwait(false);

        // Concatenate per-category across devices. Ordering follows manager-discovery order; we don't try
        // to interleave or rank because each device's intra-category ranking is meaningful and any cross-device
        // merge would have to invent semantics.
        List<SearchResultItem> allTracks = settled.SelectMany(r => r.Tracks).ToList();
        // Each category keeps the device order used when the tasks were added; for example, device
        // A's albums all come before device B's albums.
        List<SearchResultItem> allAlbums = settled.SelectMany(r => r.Albums).ToList();
        List<SearchResultItem> allArtists = settled.SelectMany(r => r.Artists).ToList();
        List<SearchResultItem> allPlaylists = settled.SelectMany(r => r.Playlists).ToList();

        return new SearchResults
        {
            Tracks = allTracks,
            Albums = allAlbums,
            Artists = allArtists,
            Playlists = allPlaylists
        };
    }

    /// <summary>Resolve a Device id back to its ISearchCapability for queue routing (so the search dialog knows where to play a clicked card).</summary>
    /// <param name="audioComponentId">Device identifier.</param>
    public ISearchCapability? GetSearchCapabilityFor(string audioComponentId)
    {
        // The id comparison is ordinal and case-sensitive, unlike the favorites matching. Only the
        // active list is searched, with no check of Connected status.
        IAudioComponent? device = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == audioComponentId);
        return device is null ? null : _capabilitiesProvider.GetCapabilitiesFor(device).FindCapability<ISearchCapability>();
    }

    /// <summary>Wraps a single device's Search call with a deadline. Failures (timeouts, exceptions) become empty results so the aggregate stays clean.</summary>
    private static async Task<SearchResults> SearchWithTimeout(ISearchCapability capability,
                                                               string query,
                                                               SearchResultTypeFilter filter,
                                                               CancellationToken cancellationToken)
    {
        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(PerDeviceTimeout);
            // The await has to happen inside the try so that the 'using' keeps the linked source
            // alive until the call completes and faults are caught here.
            return await capability.SearchAsync(query, filter, timeoutCts.Token).ConfigureAwait(false);
        }
        catch
        {
            // Timeout, transport failure, device-level error -- skip the device, contribute nothing.
            return new SearchResults();
        }
    }
}
