/*
 * Searches the music services exposed by a connected BluOS player's music browser, sorts playable
 * hits into track, album, artist and playlist lists, and later plays a chosen hit by its stored
 * play URL. SearchAsync resolves each browser entry, runs that service's search and hands the
 * result node to ProcessSearchNodeAsync. That method reads named categories, or drills up to two
 * levels into sub-nodes whose names map to a requested type and then classifies the node's own
 * playable entries. MapEntry stores the entry's URLs in BluOSSearchPlatformData, and PlayItemAsync
 * reads PlayURL back from it, so only items built by this class can be played. The four result
 * lists are shared by every recursion level and every service within one search call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Blu4Net;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Connect and Disconnect do nothing, and each call fetches the player through the component again,
/// so this capability holds no connection state of its own.
/// </summary>
internal class BluOSSearchCapability(BluOSAudioComponent bluOSAudioComponent) : ISearchCapability, IBluOSAudioComponentCapability
{
    private readonly BluOSAudioComponent _bluOSAudioComponent = bluOSAudioComponent;

    public string AudioComponentId => _bluOSAudioComponent.Id;

    public ValsaNia.Contracts.Features.AudioComponents.AudioComponentType ComponentType => ValsaNia.Contracts.Features.AudioComponents.AudioComponentType.MusicPlayer;

    /// <summary>
    /// The cap applies per category or per node, and again for each service, not to a final list:
    /// three searchable services with one track category each can yield up to 75 tracks.
    /// </summary>
    private const int MaxItemsPerCategory = 25;

    public async Task<SearchResults> SearchAsync(string query, SearchResultTypeFilter filter, CancellationToken cancellationToken)
    {
        // A disconnected player gives empty results instead of an exception, unlike PlayItemAsync,
        // which throws in the same case.
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var player))
        {
            return new SearchResults
            {
                Tracks = Array.Empty<SearchResultItem>(),
                Albums = Array.Empty<SearchResultItem>(),
                Artists = Array.Empty<SearchResultItem>(),
                Playlists = Array.Empty<SearchResultItem>()
            };
        }

        var tracks = new List<SearchResultItem>();
        var albums = new List<SearchResultItem>();
        var artists = new List<SearchResultItem>();
        var playlists = new List<SearchResultItem>();

        // With no type requested, empty lists are returned before any service is resolved or
        // queried.
        if (filter == SearchResultTypeFilter.None)
        {
            return new SearchResults { Tracks = tracks, Albums = albums, Artists = artists, Playlists = playlists };
        }

        // Trim drops the separating space when Brand or Model is empty, so an empty Brand with
        // Model "X" gives "X".
        var deviceName = $"{_bluOSAudioComponent.Brand} {_bluOSAudioComponent.Model}".Trim();

        // Iterate services that support search
        foreach (var entry in player.MusicBrowser.Entries)
        {
            // Cancellation ends the loop quietly and returns whatever the earlier services already
            // added, rather than throwing.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            if (!entry.IsResolvable)
            {
                continue;
            }

            try
            {
                // Resolving loads the service's node; services that cannot search are skipped
                // without querying them.
                var serviceNode = await entry.Resolve().ConfigureAwait(false);
                if (!serviceNode.IsSearchable)
                {
                    continue;
                }

                var results = await serviceNode.Search(query).ConfigureAwait(false);
                // Falls back to the browser entry's name when the resolved node reports no service
                // name.
                var serviceName = serviceNode.ServiceName ?? entry.Name;

                // Starts at depth 0 with no category hint, so playable entries at the top level
                // are typed per entry by InferTypeFromEntry.
                await ProcessSearchNodeAsync(
                    results, null, deviceName, serviceName,
                    tracks, albums, artists, playlists,
                    filter, 0, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // If one service fails, continue with other services rather than aborting the whole search.
                continue;
            }
        }

        return new SearchResults
        {
            Tracks = tracks,
            Albums = albums,
            Artists = artists,
            Playlists = playlists
        };
    }

    /// <summary>
    /// Recursively processes search result nodes, handling:
    /// - Named categories
    /// - Nested sub-node drill-down
    /// - Direct playable entries at category level
    /// </summary>
    private async Task ProcessSearchNodeAsync(
        MusicContentNode node,
        string? parentCategoryHint,
        string deviceName,
        string serviceName,
        List<SearchResultItem> tracks,
        List<SearchResultItem> albums,
        List<SearchResultItem> artists,
        List<SearchResultItem> playlists,
        SearchResultTypeFilter filter,
        int depth,
        CancellationToken cancellationToken)
    {
        // Returning here leaves whatever has already been added to the shared lists in place.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        const int MaxDepth = 2;

        // Only Strategy 2 raises the depth, so nodes at depths 0, 1 and 2 are processed and a node
        // reached at depth 3 is dropped.
        if (depth > MaxDepth)
        {
            return;
        }

        // Strategy 1: Named categories; unrecognised names are treated as tracks
        if (node.Categories.Count > 0)
        {
            foreach (var category in node.Categories)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // For example, a category named "Albums" maps to Album, while "Top Results" maps
                // to null and its entries are filed as tracks.
                var categoryType = MapCategoryName(category.Name) ?? SearchResultType.Track;
                if (!IsTypeRequested(categoryType, filter))
                {
                    continue;
                }

                var targetList = SelectTargetList(categoryType,
                    tracks, albums, artists, playlists);

                // Entries without a PlayURL are dropped here rather than drilled into.
                foreach (var entry in category.Entries.Where(IsPlayableEntry).Take(MaxItemsPerCategory))
                {
                    targetList.Add(MapEntry(entry, categoryType, deviceName, serviceName));
                }
            }

            // A node with any categories never reaches Strategies 2 and 3, even if it also has
            // sub-node entries.
            return;
        }

        // Strategy 2: Sub-node navigation (drill into recognised category nodes)
        var resolvableSubNodes = node.Entries
            .Where(e => !IsPlayableEntry(e) && e.IsResolvable)
            .Take(8)
            .ToList();

        foreach (var subEntry in resolvableSubNodes)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Sub-nodes are followed only when their name maps to a requested type; an
            // unrecognised name skips the sub-node entirely.
            var subCategory = MapCategoryName(subEntry.Name);
            if (subCategory == null || !IsTypeRequested(subCategory.Value, filter))
            {
                continue;
            }

            try
            {
                var childNode = await subEntry.Resolve().ConfigureAwait(false);

                // The sub-entry's name becomes the child's hint, so a child reached through
                // "Albums" files all its direct playables as albums.
                await ProcessSearchNodeAsync(
                    childNode,
                    subEntry.Name,
                    deviceName, serviceName,
                    tracks, albums, artists, playlists,
                    filter, depth + 1, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A failed resolve or a failure deeper down skips only this sub-node; results
                // already added stay.
                continue;
            }
        }

        // Strategy 3: Direct playable entries with name-based categorisation
        var playables = node.Entries
            .Where(IsPlayableEntry)
            .Take(MaxItemsPerCategory)
            .ToList();

        if (playables.Count == 0)
        {
            return;
        }

        // With a null or empty hint, MapCategoryName returns null and each entry is typed by
        // InferTypeFromEntry; a recognised hint overrides the per-entry type for every entry.
        var contextual = MapCategoryName(parentCategoryHint ?? "");

        foreach (var entry in playables)
        {
            var entryType = contextual ?? InferTypeFromEntry(entry);

            if (!IsTypeRequested(entryType, filter))
            {
                continue;
            }

            var targetList = SelectTargetList(entryType,
                tracks, albums, artists, playlists);

            targetList.Add(MapEntry(entry, entryType, deviceName, serviceName));
        }
    }

    /// <summary>
    /// Checks whether a particular search result type is included in the filter.
    /// </summary>
    private static bool IsTypeRequested(SearchResultType type, SearchResultTypeFilter filter)
    {
        // Any enum value outside the four known types counts as requested.
        return type switch
        {
            SearchResultType.Track => filter.HasFlag(SearchResultTypeFilter.Tracks),
            SearchResultType.Album => filter.HasFlag(SearchResultTypeFilter.Albums),
            SearchResultType.Artist => filter.HasFlag(SearchResultTypeFilter.Artists),
            SearchResultType.Playlist => filter.HasFlag(SearchResultTypeFilter.Playlists),
            _ => true
        };
    }

    /// <summary>
    /// Returns the target list for a given search result type.
    /// </summary>
    private static List<SearchResultItem> SelectTargetList(SearchResultType type,
        List<SearchResultItem> tracks,
        List<SearchResultItem> albums,
        List<SearchResultItem> artists,
        List<SearchResultItem> playlists)
    {
        // Unknown types fall back to the tracks list, matching the Track default used elsewhere.
        return type switch
        {
            SearchResultType.Track => tracks,
            SearchResultType.Album => albums,
            SearchResultType.Artist => artists,
            SearchResultType.Playlist => playlists,
            _ => tracks
        };
    }

    /// <summary>
    /// Needs an item whose PlatformData is a BluOSSearchPlatformData with a non-empty PlayURL; each
    /// failed precondition throws InvalidOperationException before anything is sent to the player.
    /// </summary>
    public async Task PlayItemAsync(SearchResultItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var player))
        {
            throw new InvalidOperationException("BluOS is not connected.");
        }

        var platformData = item.PlatformData as BluOSSearchPlatformData;
        if (platformData == null)
        {
            throw new InvalidOperationException("Invalid platform data for BluOS playback.");
        }

        var playUrl = platformData.PlayURL;
        if (string.IsNullOrEmpty(playUrl))
        {
            throw new InvalidOperationException("No PlayURL available for this item.");
        }

        await player.MusicBrowser.PlayURL(playUrl).ConfigureAwait(false);
    }

    public void Connect()
    {
        // Nothing to connect — uses the BluPlayer's existing browser connection.
    }

    public void Disconnect()
    {
        // Nothing to disconnect — browser is shared with the component.
    }

    /// <summary>
    /// Maps a BluOS MusicContentEntry to a SearchResultItem.
    /// </summary>
    private SearchResultItem MapEntry(MusicContentEntry entry, SearchResultType type,
        string deviceName, string serviceName)
    {
        // Id prefers PlayURL, then Name, and only if both are null a new GUID, which differs on
        // every search. Text2 goes to Artist for tracks, to Album for albums, and is discarded for
        // other types.
        return new SearchResultItem
        {
            Id = entry.PlayURL ?? entry.Name ?? Guid.NewGuid().ToString(),
            Name = entry.Name ?? string.Empty,
            Artist = type == SearchResultType.Track ? entry.Text2 : null,
            Album = type == SearchResultType.Album ? entry.Text2 : null,
            ImageUrl = entry.ImageUri?.ToString(),
            Type = type,
            SourceDeviceName = deviceName,
            SourcePlatform = "BluOS",
            AudioComponentId = _bluOSAudioComponent.Id,
            PlatformData = new BluOSSearchPlatformData
            {
                PlayURL = entry.PlayURL,
                AutoplayURL = entry.AutoplayURL,
                ActionURL = entry.ActionURL,
                ServiceName = serviceName
            }
        };
    }

    /// <summary>
    /// Attempts to determine the search result type from category name using known BluOS naming conventions.
    /// Returns null if the category name is unrecognised.
    /// </summary>
    private static SearchResultType? MapCategoryName(string categoryName)
    {
        // The checks run in order and the first match wins: "Albums by artist" contains "artist"
        // and maps to Artist, and radio, podcast and episode categories are filed as tracks.
        if (string.IsNullOrEmpty(categoryName))
        {
            return null;
        }

        var lower = categoryName.ToLowerInvariant();

        if (lower.Contains("artist")) return SearchResultType.Artist;
        if (lower.Contains("album")) return SearchResultType.Album;
        if (lower.Contains("track") || lower.Contains("song")) return SearchResultType.Track;
        if (lower.Contains("playlist")) return SearchResultType.Playlist;
        if (lower.Contains("station") || lower.Contains("radio") || lower.Contains("podcast")
            || lower.Contains("show") || lower.Contains("episode"))
            return SearchResultType.Track;

        return null;
    }

    /// <summary>
    /// Infers the SearchResultType from an entry's Type tag.
    /// </summary>
    private static SearchResultType InferTypeFromEntry(MusicContentEntry entry)
    {
        // Track and song are checked before album, so a Type of "album track" maps to Track; a
        // null Type becomes "" and falls through to Track.
        var lower = entry.Type?.ToLowerInvariant() ?? "";

        if (lower.Contains("track") || lower.Contains("song")) return SearchResultType.Track;
        if (lower.Contains("album")) return SearchResultType.Album;
        if (lower.Contains("artist")) return SearchResultType.Artist;
        if (lower.Contains("playlist")) return SearchResultType.Playlist;

        return SearchResultType.Track; // sensible default for audio content
    }

    /// <summary>
    /// Whether an entry has a valid PlayURL and can actually be played.
    /// </summary>
    private static bool IsPlayableEntry(MusicContentEntry entry)
    {
        // A non-empty PlayURL is the only test; an entry that has one is never treated as a
        // sub-node in Strategy 2.
        return !string.IsNullOrEmpty(entry.PlayURL);
    }
}

/// <summary>
/// Platform-specific data carried on each BluOS search result item.
/// </summary>
internal class BluOSSearchPlatformData
{
    /// <summary>
    /// Init-only properties, so values are fixed when MapEntry copies them from the browser entry.
    /// </summary>
    public string? PlayURL { get; init; }
    public string? AutoplayURL { get; init; }
    public string? ActionURL { get; init; }
    public string? ServiceName { get; init; }
}
