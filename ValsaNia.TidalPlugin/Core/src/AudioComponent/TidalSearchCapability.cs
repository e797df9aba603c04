using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Linq;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

class TidalSearchCapability : ISearchCapability, ITidalAudioComponentCapability
{
    /// <summary>
    /// Stamped on every result as SourcePlatform.
    /// </summary>
    private const string Platform = "Tidal";

    /// <summary>
    /// Sent as the limit with offset 0, so only the first page of each selected type is requested.
    /// </summary>
    private const int PageLimit = 10;

    /// <summary>
    /// Supplies the Id exposed as AudioComponentId and the Brand copied onto each result as
    /// SourceDeviceName.
    /// </summary>
    private TidalAudioComponent tidalAudioComponent;
    private ITidalApiService tidalApiService;

    public TidalSearchCapability(TidalAudioComponent tidalAudioComponent,
        ITidalApiService tidalApiService)
    {
        this.tidalAudioComponent = tidalAudioComponent;
        this.tidalApiService = tidalApiService;
    }

    public string AudioComponentId => tidalAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task<SearchResults> SearchAsync(string query, SearchResultTypeFilter filter, CancellationToken cancellationToken)
    {
        // A blank query, an unauthenticated API and an empty filter each return an empty
        // SearchResults before any request is made.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new SearchResults();
        }

        if (!tidalApiService.IsAuthenticated)
        {
            return new SearchResults();
        }

        if (filter == SearchResultTypeFilter.None)
        {
            return new SearchResults();
        }

        // Ask the API for only the result types the filter selects.
        var types = new List<string>(4);
        if (filter.HasFlag(SearchResultTypeFilter.Tracks)) types.Add("TRACKS");
        if (filter.HasFlag(SearchResultTypeFilter.Albums)) types.Add("ALBUMS");
        if (filter.HasFlag(SearchResultTypeFilter.Artists)) types.Add("ARTISTS");
        if (filter.HasFlag(SearchResultTypeFilter.Playlists)) types.Add("PLAYLISTS");
        // Catches a filter that is not None but has none of the four type flags set, so no request
        // goes out with an empty types list.
        if (types.Count == 0)
        {
            return new SearchResults();
        }

        // E.g. query "a b" with Tracks and Albums gives
        // search?query=a%20b&limit=10&offset=0&types=TRACKS,ALBUMS; EscapeDataString keeps spaces,
        // & and = in the query from breaking the parameters.
        string relativePath = $"search?query={Uri.EscapeDataString(query)}&limit={PageLimit}&offset=0"
            + $"&types={string.Join(',', types)}";

        JObject? json;
        // Cancellation and any other exception from the request are both turned into empty
        // results, so callers get no results instead of an exception from the request.
        try
        {
            json = await tidalApiService.GetJsonAsync(relativePath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new SearchResults();
        }
        catch (Exception)
        {
            return new SearchResults();
        }
        // A request that completes but returns no JSON object is treated the same as a failure.
        if (json is null)
        {
            return new SearchResults();
        }

        // Read once and passed to every mapper, so all results from one search carry the same
        // device name.
        string deviceName = tidalAudioComponent.Brand;

        // A section is mapped only when its flag is set. A section that is absent from the
        // response, or has no items array, becomes an empty list through MapItems.
        return new SearchResults
        {
            Tracks = filter.HasFlag(SearchResultTypeFilter.Tracks)
                ? MapItems(json["tracks"] as JObject, t => MapTrack(t, deviceName))
                : Array.Empty<SearchResultItem>(),
            Albums = filter.HasFlag(SearchResultTypeFilter.Albums)
                ? MapItems(json["albums"] as JObject, a => MapAlbum(a, deviceName))
                : Array.Empty<SearchResultItem>(),
            Artists = filter.HasFlag(SearchResultTypeFilter.Artists)
                ? MapItems(json["artists"] as JObject, ar => MapArtist(ar, deviceName))
                : Array.Empty<SearchResultItem>(),
            Playlists = filter.HasFlag(SearchResultTypeFilter.Playlists)
                ? MapItems(json["playlists"] as JObject, p => MapPlaylist(p, deviceName))
                : Array.Empty<SearchResultItem>(),
        };
    }

    public Task PlayItemAsync(SearchResultItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        // PlatformData carries a plain tidal:// URL.
        if (item.PlatformData is not string url || string.IsNullOrEmpty(url))
        {
            return Task.CompletedTask;
        }

        try
        {
            // UseShellExecute lets the OS open the URL with its registered protocol handler;
            // without it Process.Start would try to run the URL as an executable file.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No registered handler for tidal://.
        }

        return Task.CompletedTask;
    }

    public void Connect()
    {
    }

    public void Disconnect()
    {
    }

    /// <summary>
    /// Expects the shape { items: [...] }. Entries that are not objects are skipped, and entries
    /// the mapper rejects with null are dropped. E.g. items [{id:1}, {}, 5] passed through MapTrack
    /// yields one result: {} has no id and 5 is not an object.
    /// </summary>
    private static IReadOnlyList<SearchResultItem> MapItems(JObject? container, Func<JObject, SearchResultItem?> map)
    {
        if (container?["items"] is not JArray array)
        {
            return Array.Empty<SearchResultItem>();
        }
        return array.OfType<JObject>().Select(map).Where(x => x is not null).Cast<SearchResultItem>().ToList();
    }

    /// <summary>
    /// Takes artwork from the nested album's cover and joins artist names with ", ", skipping empty
    /// names. E.g. artists [{name:"A"}, {name:""}, {name:"B"}] gives "A, B". Artist is null only
    /// when there is no artists array.
    /// </summary>
    private SearchResultItem? MapTrack(JObject track, string deviceName)
    {
        string? compositeId = track["id"]?.ToString();
        if (string.IsNullOrEmpty(compositeId))
        {
            return null;
        }

        JObject? album = track["album"] as JObject;
        string? cover = album?["cover"]?.ToString();
        IEnumerable<string?>? artistNames = (track["artists"] as JArray)?.Select(a => a["name"]?.ToString());

        return new SearchResultItem
        {
            Id = $"tidal:track:{compositeId}",
            Name = track["title"]?.ToString() ?? string.Empty,
            Artist = artistNames is null ? null : string.Join(", ", artistNames.Where(n => !string.IsNullOrEmpty(n))),
            Album = album?["title"]?.ToString(),
            ImageUrl = BuildCoverUrl(cover, 320),
            Type = SearchResultType.Track,
            SourceDeviceName = deviceName,
            SourcePlatform = Platform,
            AudioComponentId = AudioComponentId,
            PlatformData = $"tidal://track/{compositeId}",
        };
    }

    /// <summary>
    /// Unlike tracks, falls back to the name of a single artist object when no artists array is
    /// present.
    /// </summary>
    private SearchResultItem? MapAlbum(JObject album, string deviceName)
    {
        string? id = album["id"]?.ToString();
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        string? cover = album["cover"]?.ToString();
        IEnumerable<string?>? artistNames = (album["artists"] as JArray)?.Select(a => a["name"]?.ToString());

        return new SearchResultItem
        {
            Id = $"tidal:album:{id}",
            Name = album["title"]?.ToString() ?? string.Empty,
            Artist = artistNames is null ? album["artist"]?["name"]?.ToString()
                : string.Join(", ", artistNames.Where(n => !string.IsNullOrEmpty(n))),
            ImageUrl = BuildCoverUrl(cover, 320),
            Type = SearchResultType.Album,
            SourceDeviceName = deviceName,
            SourcePlatform = Platform,
            AudioComponentId = AudioComponentId,
            PlatformData = $"tidal://album/{id}",
        };
    }

    /// <summary>
    /// Artists use the picture field for their image and leave Artist and Album unset.
    /// </summary>
    private SearchResultItem? MapArtist(JObject artist, string deviceName)
    {
        string? id = artist["id"]?.ToString();
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        string? picture = artist["picture"]?.ToString();

        return new SearchResultItem
        {
            Id = $"tidal:artist:{id}",
            Name = artist["name"]?.ToString() ?? string.Empty,
            ImageUrl = BuildCoverUrl(picture, 320),
            Type = SearchResultType.Artist,
            SourceDeviceName = deviceName,
            SourcePlatform = Platform,
            AudioComponentId = AudioComponentId,
            PlatformData = $"tidal://artist/{id}",
        };
    }

    /// <summary>
    /// Playlists are keyed by uuid rather than id, so an entry without a uuid is dropped even if it
    /// has an id.
    /// </summary>
    private SearchResultItem? MapPlaylist(JObject playlist, string deviceName)
    {
        string? uuid = playlist["uuid"]?.ToString();
        if (string.IsNullOrEmpty(uuid))
        {
            return null;
        }

        // The fallback to image happens only when squareImage is missing or null; an empty
        // squareImage stops the fallback and leaves the result without an image.
        string? image = playlist["squareImage"]?.ToString() ?? playlist["image"]?.ToString();

        return new SearchResultItem
        {
            Id = $"tidal:playlist:{uuid}",
            Name = playlist["title"]?.ToString() ?? string.Empty,
            ImageUrl = BuildCoverUrl(image, 320),
            Type = SearchResultType.Playlist,
            SourceDeviceName = deviceName,
            SourcePlatform = Platform,
            AudioComponentId = AudioComponentId,
            PlatformData = $"tidal://playlist/{uuid}",
        };
    }

    /// <summary>Tidal returns bare UUIDs for artwork; images live on
    /// resources.tidal.com with dashes turned into path segments.</summary>
    private static string? BuildCoverUrl(string? uuid, int size)
    {
        // E.g. "ab-cd" at size 320 becomes the path ab/cd/320x320.jpg under the images root; a
        // null or empty uuid gives no ImageUrl.
        if (string.IsNullOrEmpty(uuid))
        {
            return null;
        }
        return $"https://resources.tidal.com/images/{uuid.Replace('-', '/')}/{size}x{size}.jpg";
    }
}
