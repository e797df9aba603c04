/*
 * Searches Spotify through the service's API client and plays a chosen result. SearchAsync checks
 * the query, authentication and filter, turns the filter flags into one search request capped at
 * ten items per type, and maps each returned category into SearchResultItems stamped with this
 * component's id, brand and platform name. The Spotify URI is stored in PlatformData, and
 * PlayItemAsync reads it back from there to start playback or queue a track. Both public methods
 * route exceptions through the task extensions, which send an error notification instead of
 * throwing; a failed search then yields empty results. Connect and Disconnect do nothing.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using SpotifyAPI.Web;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

internal class SpotifySearchCapability(SpotifyAudioComponent spotifyAudioComponent, ISpotifyService spotifyService) : ISearchCapability, ICapability, ISpotifyAudioComponentCapability
{
    private readonly SpotifyAudioComponent _spotifyAudioComponent = spotifyAudioComponent;
    private readonly ISpotifyService _spotifyService = spotifyService;
    /// <summary>
    /// Platform name written on every result as SourcePlatform.
    /// </summary>
    private const string Platform = "Spotify";
    /// <summary>
    /// Maximum items requested per type: with all four filter flags set, up to ten of each, so up
    /// to forty results in total.
    /// </summary>
    private const int PageLimit = 10;

    public string AudioComponentId => _spotifyAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task<SearchResults> SearchAsync(string query, SearchResultTypeFilter filter, CancellationToken cancellationToken)
    {
        // Any exception from the core, cancellation included, is reported as an error
        // notification, and the caller receives an empty SearchResults instead.
        return await SearchAsyncCore(query, filter, cancellationToken).WithErrorHandlingOrDefault(_spotifyAudioComponent, new SearchResults());
    }

    private async Task<SearchResults> SearchAsyncCore(string query, SearchResultTypeFilter filter, CancellationToken cancellationToken)
    {
        // A blank query, a missing authentication or client, or an empty filter each return empty
        // results without calling the API.
        if (string.IsNullOrWhiteSpace(query))
            return new SearchResults();

        if (!_spotifyService.IsAuthenticated || _spotifyService.ApiClient == null)
            return new SearchResults();

        if (filter == SearchResultTypeFilter.None)
            return new SearchResults();

        var client = _spotifyService.ApiClient;
        // The component's Brand is recorded on each result as SourceDeviceName.
        var deviceName = _spotifyAudioComponent.Brand;

        // Determine search types
        SearchRequest.Types types = 0;
        // Each filter flag maps to one API search type. Tracks maps to Track, so the two enums'
        // names differ.
        if (filter.HasFlag(SearchResultTypeFilter.Albums)) types |= SearchRequest.Types.Album;
        if (filter.HasFlag(SearchResultTypeFilter.Artists)) types |= SearchRequest.Types.Artist;
        if (filter.HasFlag(SearchResultTypeFilter.Tracks)) types |= SearchRequest.Types.Track;
        if (filter.HasFlag(SearchResultTypeFilter.Playlists)) types |= SearchRequest.Types.Playlist;

        // A filter that is not None can still set none of the four known flags; return empty
        // rather than send a request with no type.
        if (types == 0)
            return new SearchResults();

        var searchRequest = new SearchRequest(types, query)
        {
            Limit = PageLimit
        };

        // A single request covers every chosen type; the response fills only the matching category
        // pages, and the others may be null.
        var searchResponse = await client.Search.Item(searchRequest, cancellationToken).ConfigureAwait(false);

        // A category is mapped only if its flag was requested; a null page or item list becomes an
        // empty list, so the result never holds a null list.
        var tracks = filter.HasFlag(SearchResultTypeFilter.Tracks)
            ? searchResponse.Tracks?.Items?.Select(t => new SearchResultItem
            {
                Id = t.Uri!,
                Name = t.Name!,
                Artist = string.Join(", ", t.Artists?.Select(a => a.Name) ?? Array.Empty<string>()),
                Album = t.Album?.Name,
                ImageUrl = t.Album?.Images?.FirstOrDefault()?.Url,
                Type = SearchResultType.Track,
                SourceDeviceName = deviceName,
                SourcePlatform = Platform,
                AudioComponentId = AudioComponentId,
                PlatformData = t.Uri
            }).ToList() ?? new List<SearchResultItem>()
            : new List<SearchResultItem>();

        var albums = filter.HasFlag(SearchResultTypeFilter.Albums)
            ? searchResponse.Albums?.Items?.Select(a => new SearchResultItem
            {
                Id = a.Uri!,
                Name = a.Name!,
                Artist = string.Join(", ", a.Artists?.Select(ar => ar.Name) ?? Array.Empty<string>()),
                ImageUrl = a.Images?.FirstOrDefault()?.Url,
                Type = SearchResultType.Album,
                SourceDeviceName = deviceName,
                SourcePlatform = Platform,
                AudioComponentId = AudioComponentId,
                PlatformData = a.Uri
            }).ToList() ?? new List<SearchResultItem>()
            : new List<SearchResultItem>();

        var artists = filter.HasFlag(SearchResultTypeFilter.Artists)
            ? searchResponse.Artists?.Items?.Select(ar => new SearchResultItem
            {
                Id = ar.Uri!,
                Name = ar.Name!,
                ImageUrl = ar.Images?.FirstOrDefault()?.Url,
                Type = SearchResultType.Artist,
                SourceDeviceName = deviceName,
                SourcePlatform = Platform,
                AudioComponentId = AudioComponentId,
                PlatformData = ar.Uri
            }).ToList() ?? new List<SearchResultItem>()
            : new List<SearchResultItem>();

        var playlists = filter.HasFlag(SearchResultTypeFilter.Playlists)
            ? searchResponse.Playlists?.Items?.Where(p => p != null)?.Select(p => new SearchResultItem
            {
                Id = p!.Uri ?? p.Id ?? string.Empty,
                Name = p.Name ?? string.Empty,
                ImageUrl = p.Images?.FirstOrDefault()?.Url,
                Type = SearchResultType.Playlist,
                SourceDeviceName = deviceName,
                SourcePlatform = Platform,
                AudioComponentId = AudioComponentId,
                PlatformData = p!.Uri
            }).ToList() ?? new List<SearchResultItem>()
            : new List<SearchResultItem>();

        return new SearchResults
        {
            Tracks = tracks,
            Albums = albums,
            Artists = artists,
            Playlists = playlists
        };
    }

    public async Task PlayItemAsync(SearchResultItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        // Exceptions are reported as error notifications and not rethrown, so the caller always
        // sees the task complete.
        await PlayItemAsyncCore(item, action, cancellationToken).WithErrorHandling(_spotifyAudioComponent);
    }

    private async Task PlayItemAsyncCore(SearchResultItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        // Without authentication or a client, the request is dropped silently.
        if (!_spotifyService.IsAuthenticated || _spotifyService.ApiClient == null)
            return;

        // PlayItemAsync only acts if PlatformData is a non-empty string; anything else makes the
        // call a no-op.
        var spotifyUri = item.PlatformData as string;
        if (string.IsNullOrEmpty(spotifyUri))
            return;

        var client = _spotifyService.ApiClient;

        // Result types not listed below pass through the switch without any action.
        switch (item.Type)
        {
            case SearchResultType.Track:
                // A song requested as PlayNow replaces playback with that single track.
                // PlayNext and AddToQueue both simply append to the queue, so the two act the
                // same. Any other action does nothing.
                if (action == PlaybackAction.PlayNow)
                {
                    await client.Player.ResumePlayback(new PlayerResumePlaybackRequest
                    {
                        Uris = new List<string> { spotifyUri }
                    }).ConfigureAwait(false);
                }
                else if (action == PlaybackAction.PlayNext || action == PlaybackAction.AddToQueue)
                {
                    await client.Player.AddToQueue(new PlayerAddToQueueRequest(spotifyUri)).ConfigureAwait(false);
                }
                break;
            // Albums, artists and playlists start playing as a context only for PlayNow.
            // Queueing them is not possible here, so the queue actions do nothing.
            case SearchResultType.Album:
            case SearchResultType.Artist:
            case SearchResultType.Playlist:
                if (action != PlaybackAction.PlayNow)
                    break;
                // Passing the URI as ContextUri plays the album, artist or playlist as a whole
                // context rather than as a single track.
                await client.Player.ResumePlayback(new PlayerResumePlaybackRequest
                {
                    ContextUri = spotifyUri
                }).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Both are empty: this capability holds no connection state of its own.
    /// </summary>
    public void Connect() { }
    public void Disconnect() { }
}
