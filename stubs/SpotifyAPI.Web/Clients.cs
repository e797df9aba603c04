// Replacement for SpotifyAPI.Web's SpotifyClient and its endpoint clients: the calls the plug-in makes, each one
// Web API request relative to the configured v1/ address.
namespace SpotifyAPI.Web;

public class SpotifyClient
{
    public SpotifyClient(SpotifyClientConfig config)
    {
        // A config without an authenticator is accepted here, and requests go out with no
        // Authorization header; the library's SpotifyClient throws when the authenticator is null.
        var api = new APIConnector(config.BaseAddress, config.Authenticator, config.HTTPClient, config.RetryHandler);
        UserProfile = new UserProfileClient(api);
        Player = new PlayerClient(api);
        Library = new LibraryClient(api);
        Playlists = new PlaylistsClient(api);
        Albums = new AlbumsClient(api);
        Artists = new ArtistsClient(api);
        Search = new SearchClient(api);
    }

    public UserProfileClient UserProfile { get; }
    public PlayerClient Player { get; }
    public LibraryClient Library { get; }
    public PlaylistsClient Playlists { get; }
    public AlbumsClient Albums { get; }
    public ArtistsClient Artists { get; }
    public SearchClient Search { get; }
}

public abstract class ApiClient(APIConnector api)
{
    protected APIConnector API { get; } = api;
    protected static Uri Path(string path) => new(path, UriKind.Relative);
    protected static string Id(string id) => Uri.EscapeDataString(id);
}

public class UserProfileClient(APIConnector api) : ApiClient(api)
{
    public Task<PrivateUser> Current(CancellationToken cancel = default) => API.SendAPIRequest<PrivateUser>(Path("me"), HttpMethod.Get, cancel: cancel);
}

public class PlayerClient(APIConnector api) : ApiClient(api)
{
    /// <summary>Null when nothing is playing (204).</summary>
    public Task<CurrentlyPlaying?> GetCurrentlyPlaying(PlayerCurrentlyPlayingRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<CurrentlyPlaying?>(Path("me/player/currently-playing"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
    public Task<CurrentlyPlayingContext?> GetCurrentPlayback(CancellationToken cancel = default) =>
        API.SendAPIRequest<CurrentlyPlayingContext?>(Path("me/player"), HttpMethod.Get, cancel: cancel);
    public Task<bool> ResumePlayback(CancellationToken cancel = default) => API.SendCommand(Path("me/player/play"), HttpMethod.Put, cancel: cancel);
    public Task<bool> ResumePlayback(PlayerResumePlaybackRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/player/play"), HttpMethod.Put, body: request.BuildBodyParams(), cancel: cancel);
    public Task<bool> PausePlayback(CancellationToken cancel = default) => API.SendCommand(Path("me/player/pause"), HttpMethod.Put, cancel: cancel);
    public Task<bool> SkipNext(CancellationToken cancel = default) => API.SendCommand(Path("me/player/next"), HttpMethod.Post, cancel: cancel);
    public Task<bool> SkipPrevious(CancellationToken cancel = default) => API.SendCommand(Path("me/player/previous"), HttpMethod.Post, cancel: cancel);
    public Task<bool> SeekTo(PlayerSeekToRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/player/seek"), HttpMethod.Put, request.BuildQueryParams(), cancel: cancel);
    public Task<DeviceResponse> GetAvailableDevices(CancellationToken cancel = default) =>
        API.SendAPIRequest<DeviceResponse>(Path("me/player/devices"), HttpMethod.Get, cancel: cancel);
    public Task<bool> TransferPlayback(PlayerTransferPlaybackRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/player"), HttpMethod.Put, body: request.BuildBodyParams(), cancel: cancel);
    public Task<QueueResponse> GetQueue(CancellationToken cancel = default) => API.SendAPIRequest<QueueResponse>(Path("me/player/queue"), HttpMethod.Get, cancel: cancel);
    public Task<bool> AddToQueue(PlayerAddToQueueRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/player/queue"), HttpMethod.Post, request.BuildQueryParams(), cancel: cancel);
    public Task<bool> SetShuffle(PlayerShuffleRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/player/shuffle"), HttpMethod.Put, request.BuildQueryParams(), cancel: cancel);
    public Task<bool> SetRepeat(PlayerSetRepeatRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/player/repeat"), HttpMethod.Put, request.BuildQueryParams(), cancel: cancel);
}

/// <summary>Saved items by Spotify URI (me/library), saved tracks and albums.</summary>
public class LibraryClient(APIConnector api) : ApiClient(api)
{
    public Task<List<bool>> CheckItems(LibraryCheckItemsRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<List<bool>>(Path("me/library/contains"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
    public Task<bool> SaveItems(LibrarySaveItemsRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/library"), HttpMethod.Put, request.BuildQueryParams(), cancel: cancel);
    public Task<bool> RemoveItems(LibraryRemoveItemsRequest request, CancellationToken cancel = default) =>
        API.SendCommand(Path("me/library"), HttpMethod.Delete, request.BuildQueryParams(), cancel: cancel);
    public Task<Paging<SavedTrack>> GetTracks(LibraryTracksRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<Paging<SavedTrack>>(Path("me/tracks"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
    public Task<Paging<SavedAlbum>> GetAlbums(LibraryAlbumsRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<Paging<SavedAlbum>>(Path("me/albums"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
}

public class PlaylistsClient(APIConnector api) : ApiClient(api)
{
    public Task<FullPlaylist> Get(string playlistId, CancellationToken cancel = default) =>
        API.SendAPIRequest<FullPlaylist>(Path($"playlists/{Id(playlistId)}"), HttpMethod.Get, cancel: cancel);
    public Task<Paging<FullPlaylist>> CurrentUsers(PlaylistCurrentUsersRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<Paging<FullPlaylist>>(Path("me/playlists"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
    public Task<Paging<PlaylistTrack<IPlayableItem>>> GetPlaylistItems(string playlistId, PlaylistGetItemsRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<Paging<PlaylistTrack<IPlayableItem>>>(Path($"playlists/{Id(playlistId)}/items"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
}

public class AlbumsClient(APIConnector api) : ApiClient(api)
{
    public Task<FullAlbum> Get(string albumId, CancellationToken cancel = default) =>
        API.SendAPIRequest<FullAlbum>(Path($"albums/{Id(albumId)}"), HttpMethod.Get, cancel: cancel);
    public Task<Paging<SimpleTrack>> GetTracks(string albumId, AlbumTracksRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<Paging<SimpleTrack>>(Path($"albums/{Id(albumId)}/tracks"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
}

public class ArtistsClient(APIConnector api) : ApiClient(api)
{
    public Task<FullArtist> Get(string artistId, CancellationToken cancel = default) =>
        API.SendAPIRequest<FullArtist>(Path($"artists/{Id(artistId)}"), HttpMethod.Get, cancel: cancel);
    public Task<Paging<SimpleAlbum>> GetAlbums(string artistId, ArtistsAlbumsRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<Paging<SimpleAlbum>>(Path($"artists/{Id(artistId)}/albums"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
}

public class SearchClient(APIConnector api) : ApiClient(api)
{
    public Task<SearchResponse> Item(SearchRequest request, CancellationToken cancel = default) =>
        API.SendAPIRequest<SearchResponse>(Path("search"), HttpMethod.Get, request.BuildQueryParams(), cancel: cancel);
}
