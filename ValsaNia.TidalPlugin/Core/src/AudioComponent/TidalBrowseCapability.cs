using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Newtonsoft.Json.Linq;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

internal class TidalBrowseCapability : IBrowseCapability, ITidalAudioComponentCapability
{
    private readonly TidalAudioComponent _tidalAudioComponent;
    private readonly ITidalApiService _tidalApiService;

    private const string Ecosystem = "Tidal";

    /// <summary>
    /// Upper bound on the requested page size before it reaches the API query.
    /// </summary>
    private const int MaxPageSize = 50;

    public TidalBrowseCapability(TidalAudioComponent tidalAudioComponent, ITidalApiService tidalApiService)
    {
        _tidalAudioComponent = tidalAudioComponent;
        _tidalApiService = tidalApiService;
    }

    public string AudioComponentId => _tidalAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// Returns a fixed list without touching the API or checking authentication. Each Id here must
    /// match a literal case in BrowseAsync, or that category browses to an empty result.
    /// </summary>
    public Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<BrowseCategory> categories =
        [
            new BrowseCategory { Id = "tidal:root:favorite-tracks", Name = "Favorite Tracks", Icon = "\uEB51", AudioComponentId = AudioComponentId, Tag = BrowseCategoryTag.Folders },
            new BrowseCategory { Id = "tidal:root:favorite-albums", Name = "Favorite Albums", Icon = "\uE93C", AudioComponentId = AudioComponentId, Tag = BrowseCategoryTag.Albums },
            new BrowseCategory { Id = "tidal:root:favorite-artists", Name = "Favorite Artists", Icon = "\uE13D", AudioComponentId = AudioComponentId, Tag = BrowseCategoryTag.Artists },
            new BrowseCategory { Id = "tidal:root:playlists", Name = "My Playlists", Icon = "\uE90B", AudioComponentId = AudioComponentId, Tag = BrowseCategoryTag.Folders }
        ];
        return Task.FromResult(categories);
    }

    /// <summary>
    /// Requires an authenticated session with a user id, even for playlist, album and artist ids
    /// whose requests never use the user id.
    /// </summary>
    public async Task<BrowseResult> BrowseAsync(string containerId, int page, int pageSize, CancellationToken cancellationToken)
    {
        EnsureAuthenticated();

        // A pageSize of 0 becomes 1 and 200 becomes 50, so the offset and the limit sent to the
        // API use the same size.
        var safePageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        // Pages start at zero: page 2 with a page size of 50 asks for entries from offset 100.
        var offset = page * safePageSize;
        var userId = _tidalApiService.CurrentUserId;

        // Exact root ids are matched before the prefix cases. For a prefixed id the prefix is cut
        // off, so "tidal:album:123" requests album "123". Ids that match nothing, including the
        // "tidal:track:" ids that MapTrack produces, yield an empty BrowseResult rather than an
        // error.
        return containerId switch
        {
            "tidal:root:favorite-tracks" => await BrowseFavoriteTracksAsync(userId, offset, safePageSize, cancellationToken),
            "tidal:root:favorite-albums" => await BrowseFavoriteAlbumsAsync(userId, offset, safePageSize, cancellationToken),
            "tidal:root:favorite-artists" => await BrowseFavoriteArtistsAsync(userId, offset, safePageSize, cancellationToken),
            "tidal:root:playlists" => await BrowseUserPlaylistsAsync(userId, offset, safePageSize, cancellationToken),
            var id when id.StartsWith("tidal:playlist:") => await BrowsePlaylistItemsAsync(id["tidal:playlist:".Length..], offset, safePageSize, cancellationToken),
            var id when id.StartsWith("tidal:album:") => await BrowseAlbumItemsAsync(id["tidal:album:".Length..], offset, safePageSize, cancellationToken),
            var id when id.StartsWith("tidal:artist:") => await BrowseArtistAlbumsAsync(id["tidal:artist:".Length..], offset, safePageSize, cancellationToken),
            _ => new BrowseResult()
        };
    }

    public Task PlayItemAsync(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        var targetUrl = item.NativeReference as string;
        if (string.IsNullOrEmpty(targetUrl)) return Task.CompletedTask;

        try
        {
            // UseShellExecute lets the operating system pick the handler registered for the URI
            // scheme instead of treating the string as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(targetUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Ignore failures if Tidal cannot be launched
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Connect and Disconnect do nothing here, since browsing keeps no subscriptions between calls.
    /// </summary>
    public void Connect()
    {
    }

    public void Disconnect()
    {
    }

    /// <summary>
    /// Favorites endpoints wrap each entry in an "item" object, which is why this method and the
    /// next two unwrap token["item"] before mapping. Entries come newest first.
    /// </summary>
    private async Task<BrowseResult> BrowseFavoriteTracksAsync(string userId, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"users/{userId}/favorites/tracks?limit={limit}&offset={offset}&order=DATE&orderDirection=DESC", ct);
        return MapItems(response, token => MapTrack(token["item"] as JObject));
    }

    private async Task<BrowseResult> BrowseFavoriteAlbumsAsync(string userId, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"users/{userId}/favorites/albums?limit={limit}&offset={offset}&order=DATE&orderDirection=DESC", ct);
        return MapItems(response, token => MapAlbum(token["item"] as JObject));
    }

    private async Task<BrowseResult> BrowseFavoriteArtistsAsync(string userId, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"users/{userId}/favorites/artists?limit={limit}&offset={offset}&order=DATE&orderDirection=DESC", ct);
        return MapItems(response, token => MapArtist(token["item"] as JObject));
    }

    /// <summary>
    /// Playlist and artist-album listings return flat entries, so the token itself is mapped.
    /// </summary>
    private async Task<BrowseResult> BrowseUserPlaylistsAsync(string userId, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"users/{userId}/playlists?limit={limit}&offset={offset}", ct);
        return MapItems(response, token => MapPlaylist(token as JObject));
    }

    /// <summary>
    /// Playlist and album listings also wrap each entry in "item", and every entry is mapped as a
    /// track.
    /// </summary>
    private async Task<BrowseResult> BrowsePlaylistItemsAsync(string playlistUuid, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"playlists/{playlistUuid}/items?limit={limit}&offset={offset}", ct);
        return MapItems(response, token => MapTrack(token["item"] as JObject));
    }

    private async Task<BrowseResult> BrowseAlbumItemsAsync(string albumId, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"albums/{albumId}/items?limit={limit}&offset={offset}", ct);
        return MapItems(response, token => MapTrack(token["item"] as JObject));
    }

    private async Task<BrowseResult> BrowseArtistAlbumsAsync(string artistId, int offset, int limit, CancellationToken ct)
    {
        var response = await _tidalApiService.GetJsonAsync($"artists/{artistId}/albums?limit={limit}&offset={offset}", ct);
        return MapItems(response, token => MapAlbum(token as JObject));
    }

    /// <summary>
    /// A null response, or one without an "items" array, gives an empty result. Entries the map
    /// function rejects are dropped, so Items can be shorter than the page size.
    /// </summary>
    private static BrowseResult MapItems(JObject? json, Func<JToken, BrowseItem?> map)
    {
        if (json == null) return new BrowseResult();

        var itemsList = (json["items"] as JArray)?.Select(map).Where(x => x != null).Cast<BrowseItem>().ToList() ?? new List<BrowseItem>();
        // TotalCount prefers the server's total. Without it, the count falls back to the mapped
        // entries on this page only, so a 50-entry page with 2 rejected entries reports 48.
        var totalCount = json["totalNumberOfItems"]?.Value<int?>() ?? itemsList.Count;

        return new BrowseResult
        {
            Items = itemsList,
            TotalCount = totalCount,
        };
    }

    /// <summary>
    /// Returns null when the token is missing or has no id, which makes MapItems skip the entry.
    /// </summary>
    private BrowseItem? MapTrack(JObject? track)
    {
        if (track == null) return null;
        var id = track["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) return null;

        var albumInfo = track["album"] as JObject;
        var coverUuid = albumInfo?["cover"]?.ToString();
        var artistsArray = track["artists"] as JArray;
        // Blank artist names are skipped. If the array is absent, Artist stays null; if it holds
        // no usable names, Artist becomes an empty string.
        var artists = artistsArray?.Select(a => a["name"]?.ToString()).Where(n => !string.IsNullOrEmpty(n));
        // Duration is read as whole seconds, so 215 becomes 3 minutes 35 seconds.
        var durationSecs = track["duration"]?.Value<int?>();

        return new BrowseItem
        {
            Id = $"tidal:track:{id}",
            Name = track["title"]?.ToString() ?? string.Empty,
            Type = BrowseItemType.Track,
            ImageUrl = BuildCoverUrl(coverUuid, size: 320),
            IsPlayable = true,
            IsContainer = false,
            Ecosystem = Ecosystem,
            SourceDeviceName = _tidalAudioComponent.Brand,
            AudioComponentId = AudioComponentId,
            Artist = artists != null ? string.Join(", ", artists) : null,
            Album = albumInfo?["title"]?.ToString(),
            Duration = durationSecs.HasValue ? TimeSpan.FromSeconds(durationSecs.Value) : null,
            NativeReference = $"tidal://track/{id}"
        };
    }

    /// <summary>
    /// Albums are both playable and browsable, and their Id uses the prefix that BrowseAsync strips
    /// to list album tracks. Without an "artists" array, the single "artist" object's name is used
    /// instead.
    /// </summary>
    private BrowseItem? MapAlbum(JObject? album)
    {
        if (album == null) return null;
        var id = album["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) return null;

        var coverUuid = album["cover"]?.ToString();
        var artistsArray = album["artists"] as JArray;
        var artists = artistsArray?.Select(a => a["name"]?.ToString()).Where(n => !string.IsNullOrEmpty(n));

        return new BrowseItem
        {
            Id = $"tidal:album:{id}",
            Name = album["title"]?.ToString() ?? string.Empty,
            Type = BrowseItemType.Album,
            ImageUrl = BuildCoverUrl(coverUuid, size: 320),
            IsPlayable = true,
            IsContainer = true,
            Ecosystem = Ecosystem,
            SourceDeviceName = _tidalAudioComponent.Brand,
            AudioComponentId = AudioComponentId,
            Artist = artists != null ? string.Join(", ", artists) : album["artist"]?["name"]?.ToString(),
            NativeReference = $"tidal://album/{id}"
        };
    }

    /// <summary>
    /// Artists can be browsed for their albums but are marked not playable. Their image comes from
    /// the "picture" field.
    /// </summary>
    private BrowseItem? MapArtist(JObject? artist)
    {
        if (artist == null) return null;
        var id = artist["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) return null;

        var pictureUuid = artist["picture"]?.ToString();
        return new BrowseItem
        {
            Id = $"tidal:artist:{id}",
            Name = artist["name"]?.ToString() ?? string.Empty,
            Type = BrowseItemType.Artist,
            ImageUrl = BuildCoverUrl(pictureUuid, size: 320),
            IsPlayable = false,
            IsContainer = true,
            Ecosystem = Ecosystem,
            SourceDeviceName = _tidalAudioComponent.Brand,
            AudioComponentId = AudioComponentId,
            NativeReference = $"tidal://artist/{id}"
        };
    }

    /// <summary>
    /// Playlists are keyed by "uuid" rather than "id", and that value is what BrowseAsync passes to
    /// the playlist items request.
    /// </summary>
    private BrowseItem? MapPlaylist(JObject? playlist)
    {
        if (playlist == null) return null;
        var uuid = playlist["uuid"]?.ToString();
        if (string.IsNullOrEmpty(uuid)) return null;

        // The square image is preferred; the plain image is used only when the square one is
        // absent.
        var coverUuid = playlist["squareImage"]?.ToString() ?? playlist["image"]?.ToString();
        return new BrowseItem
        {
            Id = $"tidal:playlist:{uuid}",
            Name = playlist["title"]?.ToString() ?? string.Empty,
            Type = BrowseItemType.Playlist,
            ImageUrl = BuildCoverUrl(coverUuid, size: 320),
            IsPlayable = true,
            IsContainer = true,
            Ecosystem = Ecosystem,
            SourceDeviceName = _tidalAudioComponent.Brand,
            AudioComponentId = AudioComponentId,
            NativeReference = $"tidal://playlist/{uuid}"
        };
    }

    /// <summary>
    /// Turns an image identifier into a folder path by replacing each dash with a slash, so "ab-cd"
    /// with size 320 ends in "ab/cd/320x320.jpg". A null or empty identifier gives no image URL.
    /// </summary>
    private static string? BuildCoverUrl(string? uuid, int size)
    {
        if (string.IsNullOrEmpty(uuid))
            return null;

        // Tidal images use a folder format like: https://resources.tidal.com/images/xyz/320x320.jpg
        return $"https://resources.tidal.com/images/{uuid.Replace('-', '/')}/{size}x{size}.jpg";
    }

    /// <summary>
    /// Both the authenticated flag and a user id are required, since the root listings put the user
    /// id into the request path.
    /// </summary>
    private void EnsureAuthenticated()
    {
        if (!_tidalApiService.IsAuthenticated || string.IsNullOrEmpty(_tidalApiService.CurrentUserId))
        {
            throw new InvalidOperationException("Tidal service is not authenticated. Please link Tidal in settings first.");
        }
    }
}
