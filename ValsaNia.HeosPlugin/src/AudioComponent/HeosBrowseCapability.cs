using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.HeosClient;
using ValsaNia.HeosClient.Commands.Browse;
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// Browse capability for HEOS devices. Provides navigation of music sources,
/// folders, playlists, and services using HEOS BrowseMusicSources/Browse commands.
/// </summary>
internal class HeosBrowseCapability : IHeosAudioComponentCapability, IBrowseCapability
{
    /// <summary>
    /// Owning component. The client, player ID, brand and model are read from it on each call, so a
    /// reconnect is picked up without rebuilding this capability.
    /// </summary>
    HeosAudioComponent _heosAudioComponent;
    private const string Ecosystem = "HEOS";

    // Known HEOS source IDs for Tags inference
    private const long HeosFavoritesSourceId = 1028;
    private const long HeosPlaylistsSourceId = 1025;
    private const long HeosHistorySourceId = 1026;
    private const long AuxInputsSourceId = 1027;

    // Track root container IDs per source so sub-folder browsing can filter them out
    private readonly Dictionary<long, HashSet<string>> _rootContainerIdsBySource;

    public HeosBrowseCapability(HeosAudioComponent heosAudioComponent)
    {
        _heosAudioComponent = heosAudioComponent;
        _rootContainerIdsBySource = new Dictionary<long, HashSet<string>>();
    }

    public string AudioComponentId => _heosAudioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesAsync(CancellationToken cancellationToken)
    {
        var heos = _heosAudioComponent.HeosClient;
        if (heos == null)
        {
            return Array.Empty<BrowseCategory>();
        }

        var categories = new List<BrowseCategory>();
        try
        {
            var sources = await heos.GetMusicSourcesAsync(cancellationToken).ConfigureAwait(false);
            // Unavailable sources are omitted, so the category list can change between calls.
            foreach (var source in sources.Where(s => s.Available))
            {
                // Skip AUX Inputs
                if (source.SourceId == AuxInputsSourceId)
                {
                    continue;
                }

                var encodedId = EncodeContainerId(source.SourceId, null);
                var tags = InferTagsForSource(source);
                var icon = InferIconForSource(source);

                categories.Add(new BrowseCategory
                {
                    Id = encodedId,
                    Name = source.Name,
                    Icon = icon,
                    AudioComponentId = AudioComponentId,
                    Tag = tags
                });
            }
        }
        catch
        {
            // Fall back to what was collected so far
        }

        return categories;
    }

    public async Task<BrowseResult> BrowseAsync(
        string? containerId, int page, int pageSize, CancellationToken cancellationToken)
    {
        var heos = _heosAudioComponent.HeosClient;
        if (heos == null)
        {
            return new BrowseResult();
        }

        // Decode the composite container ID
        var (sourceId, innerContainerId) = DecodeContainerId(containerId);

        // Source 0 is the sentinel DecodeContainerId returns for a missing or malformed ID. Null
        // or empty IDs end up here too.
        if (sourceId == 0)
        {
            // Invalid container ID
            return new BrowseResult();
        }

        // Page is zero-based, so item offset = page * pageSize; page 2 with pageSize 50 starts at
        // item 100.
        var start = page * pageSize;

        // Build the device source name: "Brand Model" for display in UI
        var deviceName = (_heosAudioComponent.Brand + " " + _heosAudioComponent.Model).Trim();

        try
        {
            // Fetch items FIRST to populate _rootContainerIdsBySource before filtering
            var allItems = await heos.BrowseAsync(sourceId, innerContainerId, start, pageSize, cancellationToken)
                .ConfigureAwait(false);

            var items = allItems.Select(item => MapToBrowseItem(item, sourceId, deviceName)).ToList();

            // Track root container IDs for this source
            if (innerContainerId == null)
            {
                // The root set is replaced on every root browse, so it reflects the newest root
                // page. Only the page that was fetched is recorded, so with a later root page only
                // those containers are known. Sub-folder browsing before any root browse of this
                // source filters nothing.
                _rootContainerIdsBySource[sourceId] = new HashSet<string>(
                    items.Where(i => i.IsContainer).Select(i => i.Id));
            }

            var filteredItems = items.Where(item =>
            {
                if (!item.IsContainer) return true;
                // Drops an entry that points back at the container being browsed, so a folder
                // never lists itself.
                if (item.Id == containerId) return false;
                if (innerContainerId != null)
                {
                    // When browsing a specific folder: filter out top-level navigation siblings
                    // but keep legitimate sub-folders within the current folder
                    if (_rootContainerIdsBySource.TryGetValue(sourceId, out var rootIds)
                        && rootIds.Contains(item.Id))
                    {
                        return false; // Filter out root-level navigation item
                    }
                    return true; // Keep legitimate sub-folder
                }
                return true;
            }).ToList();

            return new BrowseResult
            {
                Items = filteredItems,
                // Estimated count: a full page signals that more items may follow
                TotalCount = items.Count < pageSize
                    ? start + filteredItems.Count
                    : start + pageSize + 1
            };
        }
        catch
        {
            return new BrowseResult();
        }
    }

    public async Task PlayItemAsync(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        var heos = _heosAudioComponent.HeosClient;
        // Unlike browsing, which returns empty results, playback throws when the client is
        // missing, so the caller sees the failure.
        if (heos == null)
            throw new InvalidOperationException("HEOS client is not connected.");

        // Items not produced by MapToBrowseItem carry no HEOS data and are ignored without error.
        if (item.NativeReference is not HeosBrowsePlatformData nativeData)
            return;

        var pid = _heosAudioComponent.PlayerId;

        // Type checks use substrings without regard to case, so any type that contains "station"
        // counts as a station. A station check comes before the song check in every branch.
        bool isStation = nativeData.ItemType.Contains("station", StringComparison.OrdinalIgnoreCase);
        bool isSong = nativeData.ItemType.Contains("song", StringComparison.OrdinalIgnoreCase) ||
                     nativeData.ItemType.Contains("track", StringComparison.OrdinalIgnoreCase);

        switch (action)
        {
            case PlaybackAction.PlayNow:
                // PlayNow mapping
                if (isStation)
                {
                    // For stations: use play_stream which handles immediate playback
                    await heos.PlayStreamAsync(pid, nativeData.SourceId, nativeData.ContainerId!,
                        nativeData.MediaId, item.Name, cancellationToken).ConfigureAwait(false);
                }
                else if (isSong && !string.IsNullOrEmpty(nativeData.MediaId) && !string.IsNullOrEmpty(nativeData.ContainerId))
                {
                    // For songs with a media ID: use add_to_queue with PlayNow (Option = 4)
                    await heos.AddToQueueAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                        AddToQueueOption.PlayNow, cancellationToken, mediaId: nativeData.MediaId)
                        .ConfigureAwait(false);
                }
                else if (nativeData.IsContainer && nativeData.Playable && !string.IsNullOrEmpty(nativeData.ContainerId))
                {
                    // For containers: add_to_queue with the container CID (clears queue, plays all)
                    await heos.AddToQueueAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                        AddToQueueOption.PlayNow, cancellationToken).ConfigureAwait(false);
                }
                else if (nativeData.Playable)
                {
                    // Fallback: try play_stream
                    await heos.PlayStreamAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                        nativeData.MediaId, item.Name, cancellationToken).ConfigureAwait(false);
                }

                break;

            case PlaybackAction.PlayNext:
                // Stations cannot be inserted and are skipped
                // For songs/containers: use add_to_queue with PlayNext
                if (!isStation)
                {
                    // Same song and container rules as Play, but there is no stream fallback. An
                    // item with no container ID is silently not queued.
                    if (isSong && !string.IsNullOrEmpty(nativeData.MediaId) && !string.IsNullOrEmpty(nativeData.ContainerId))
                    {
                        await heos.AddToQueueAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                            AddToQueueOption.PlayNext, cancellationToken, mediaId: nativeData.MediaId)
                            .ConfigureAwait(false);
                    }
                    else if (!string.IsNullOrEmpty(nativeData.ContainerId))
                    {
                        await heos.AddToQueueAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                            AddToQueueOption.PlayNext, cancellationToken).ConfigureAwait(false);
                    }
                }

                break;

            case PlaybackAction.AddToQueue:
                // Stations cannot be appended and are skipped
                // For songs/containers: use add_to_queue with AddToEnd
                if (!isStation)
                {
                    if (isSong && !string.IsNullOrEmpty(nativeData.MediaId) && !string.IsNullOrEmpty(nativeData.ContainerId))
                    {
                        await heos.AddToQueueAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                            AddToQueueOption.AddToEnd, cancellationToken, mediaId: nativeData.MediaId)
                            .ConfigureAwait(false);
                    }
                    else if (!string.IsNullOrEmpty(nativeData.ContainerId))
                    {
                        await heos.AddToQueueAsync(pid, nativeData.SourceId, nativeData.ContainerId,
                            AddToQueueOption.AddToEnd, cancellationToken).ConfigureAwait(false);
                    }
                }

                break;
        }
    }

    public void Connect()
    {
    }

    public void Disconnect()
    {
    }

    /// <summary>
    /// Maps a HeosMediaItem to a BrowseItem with proper container ID encoding.
    /// </summary>
    internal BrowseItem MapToBrowseItem(HeosMediaItem item, long parentSourceId, string deviceName)
    {
        // Items that carry their own source ID (for example, servers listed inside a source) are
        // browsed under that ID and not the parent's.
        var sourceId = item.SourceId ?? parentSourceId;
        // A source type counts only when the item also has its own source ID; otherwise the type
        // string is ignored.
        var isSourceType = item.SourceId.HasValue && IsSourceType(item.Type);
        var isContainer = item.Container || isSourceType;

        string? encodedId = isContainer && !string.IsNullOrEmpty(item.ContainerId)
            ? EncodeContainerId(sourceId, item.ContainerId)
            : null;

        // For source-type items without a ContainerId (e.g., USB Drive, Local Music),
        // encode with null container to browse the source root level.
        if (isSourceType && encodedId == null)
        {
            encodedId = EncodeContainerId(sourceId, null);
        }

        return new BrowseItem
        {
            Id = encodedId ?? $"heos:{sourceId}:{item.MediaId ?? item.ContainerId ?? Guid.NewGuid().ToString("N")}",
            Name = item.Name,
            Type = InferItemType(item),
            ImageUrl = item.ImageUrl,
            IsPlayable = item.Playable,
            IsContainer = isContainer,
            Ecosystem = Ecosystem,
            SourceDeviceName = deviceName, // "Brand Model" string
            AudioComponentId = AudioComponentId,
            Artist = item.Artist,
            Album = item.Album,
            // Populate native reference with all HEOS-specific data
            NativeReference = new HeosBrowsePlatformData
            {
                SourceId = sourceId,
                ContainerId = item.ContainerId,
                MediaId = item.MediaId,
                Playable = item.Playable,
                IsContainer = isContainer,
                ItemType = item.Type,
            }
        };
    }

    // Source types that represent browseable music sources from /sources (not BrowseMusicSources)
    private static bool IsSourceType(string type)
    {
        return type.Equals("dlna_server", StringComparison.OrdinalIgnoreCase)
            || type.Equals("heos_server", StringComparison.OrdinalIgnoreCase)
            || type.Equals("heos_service", StringComparison.OrdinalIgnoreCase)
            || type.Equals("music_service", StringComparison.OrdinalIgnoreCase);
    }

    private static BrowseItemType InferItemType(HeosMediaItem item)
    {
        // Only the first matching keyword wins, so "album_artist"-style types become Album.
        var typeLower = item.Type.ToLowerInvariant();

        if (typeLower.Contains("song") || typeLower.Contains("track"))
            return BrowseItemType.Track;
        if (typeLower.Contains("album"))
            return BrowseItemType.Album;
        if (typeLower.Contains("artist"))
            return BrowseItemType.Artist;
        if (typeLower.Contains("playlist"))
            return BrowseItemType.Playlist;
        if (typeLower.Contains("genre"))
            return BrowseItemType.Genre;
        if (typeLower.Contains("station"))
            return BrowseItemType.Station;

        // Fallback: use container flag to distinguish navigable containers from playable tracks
        return item.Container ? BrowseItemType.Folder : (item.Playable ? BrowseItemType.Track : BrowseItemType.Folder);
    }

    // Composite container ID encoding: format is "heos:<sourceId>" or "heos:<sourceId>:<cid>"
    private static string EncodeContainerId(long sourceId, string? containerId)
    {
        return string.IsNullOrEmpty(containerId)
            ? $"heos:{sourceId}"
            : $"heos:{sourceId}:{containerId}";
    }

    /// <summary>
    /// Decodes a composite container ID into sourceId and innerContainerId.
    /// Format: "heos:&lt;sourceId&gt;" or "heos:&lt;sourceId&gt;:&lt;cid&gt;"
    /// </summary>
    private static (long SourceId, string? InnerContainerId) DecodeContainerId(string? encoded)
    {
        // Any ID without the "heos:" prefix yields source 0, which BrowseAsync treats as invalid.
        if (string.IsNullOrEmpty(encoded) || !encoded.StartsWith("heos:"))
        {
            return (0, null);
        }

        // Skip "heos:" prefix
        var stripped = encoded[5..];
        var sepIndex = stripped.IndexOf(':');
        if (sepIndex < 0)
        {
            // Format: "heos:<sourceId>" — browse root level
            return long.TryParse(stripped, out var srcId) ? (srcId, null) : (0, null);
        }

        var srcPart = stripped[..sepIndex];
        // Only the first ':' after the prefix splits the ID, so a cid that contains ':' stays
        // whole. For example, "heos:5:a:b" gives source 5 and cid "a:b".
        var cidPart = stripped[(sepIndex + 1)..];

        // A non-numeric source part yields (0, null) and drops the cid as well.
        return long.TryParse(srcPart, out var sourceId) ? (sourceId, cidPart) : (0, null);
    }

    private static BrowseCategoryTag InferTagsForSource(HeosMusicSource source)
    {
        var name = source.Name.ToLowerInvariant();

        // Known HEOS source IDs (most reliable)
        if (source.SourceId == HeosFavoritesSourceId)
            return BrowseCategoryTag.None; // Favorites — user preferences
        if (source.SourceId == HeosPlaylistsSourceId)
            return BrowseCategoryTag.None; // My Library > Playlists
        if (source.SourceId == HeosHistorySourceId)
            return BrowseCategoryTag.None; // History — user preferences

        // Source type check for local media servers (dlna_server = local NAS / DLNA)
        var typeLower = source.Type.ToLowerInvariant();
        // The type check comes before the name checks, so a local server named "radio" is still
        // tagged Folders.
        if (typeLower.Contains("dlna") || typeLower.Contains("server") || typeLower.Contains("usb"))
            return BrowseCategoryTag.Folders;

        // Fallback: name-based detection for streaming services
        if (name.Contains("tunein") || name.Contains("radio") || name.Contains("iheartradio"))
            return BrowseCategoryTag.Radio; // Radio services
        if (name.Contains("podcast"))
            return BrowseCategoryTag.Radio; // Podcast services
        if (name.Contains("favorite"))
            return BrowseCategoryTag.None; // User favorites
        if (name.Contains("playlist") || name.Contains("history"))
            return BrowseCategoryTag.None; // User playlists/history

        return BrowseCategoryTag.None; // Default: streaming service
    }

    /// <summary>
    /// Infers an appropriate icon glyph for a HEOS source based on its ID, name and type.
    /// </summary>
    private static string InferIconForSource(HeosMusicSource source)
    {
        // Known HEOS source IDs (most reliable)
        if (source.SourceId == HeosFavoritesSourceId)
            return "\uEB51"; // Favorites
        if (source.SourceId == HeosPlaylistsSourceId)
            return "\uE8FD"; // My Library > Playlists
        if (source.SourceId == HeosHistorySourceId)
            return "\uE81C"; // History

        var name = source.Name.ToLowerInvariant();

        // Radio services
        if (name.Contains("tunein") || name.Contains("radio") || name.Contains("iheartradio"))
            return "\uEC05"; // Radio

        // Podcast services
        if (name.Contains("podcast"))
            return "\uE95A"; // Podcasts

        // Source type for local media servers (NAS / DLNA)
        var typeLower = source.Type.ToLowerInvariant();
        if (typeLower.Contains("dlna") || typeLower.Contains("server") || typeLower.Contains("usb"))
            return "\uF12B"; // Local media

        // Streaming services
        return "\uE8D6"; // Streaming
    }
}

/// <summary>
/// Platform-specific data stored in a BrowseItem's NativeReference.
/// Holds all HEOS-specific fields needed for play commands.
/// </summary>
internal class HeosBrowsePlatformData
{
    /// <summary>The HEOS source ID for this item.</summary>
    public long SourceId { get; init; }

    /// <summary>The container ID (cid) for browsing this item.</summary>
    public string? ContainerId { get; init; }

    /// <summary>The media ID (mid) for playing a specific item.</summary>
    public string? MediaId { get; init; }

    /// <summary>Whether this item can be played.</summary>
    public bool Playable { get; init; }

    /// <summary>Whether this item is a navigable container.</summary>
    public bool IsContainer { get; init; }

    /// <summary>Original HEOS type string from Browse response.</summary>
    public string ItemType { get; init; } = string.Empty;
}
