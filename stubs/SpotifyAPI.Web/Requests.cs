// Replacement for SpotifyAPI.Web's request objects: the ones the plug-in builds, with their query/body names.
namespace SpotifyAPI.Web;

public class PagedRequest : RequestParams
{
    [QueryParam("limit")] public int? Limit { get; set; }
    [QueryParam("offset")] public int? Offset { get; set; }
}
public class LibraryTracksRequest : PagedRequest { }
public class LibraryAlbumsRequest : PagedRequest { }
public class PlaylistCurrentUsersRequest : PagedRequest { }
public class AlbumTracksRequest : PagedRequest { }
public class ArtistsAlbumsRequest : PagedRequest { }

public class PlaylistGetItemsRequest(PlaylistGetItemsRequest.AdditionalTypes types) : PagedRequest
{
    [Flags] public enum AdditionalTypes { Track = 1, Episode = 2, All = Track | Episode }
    [QueryParam("additional_types")] public AdditionalTypes Types { get; set; } = types;
}

public class PlayerCurrentlyPlayingRequest(PlayerCurrentlyPlayingRequest.AdditionalTypes types) : RequestParams
{
    [Flags] public enum AdditionalTypes { Track = 1, Episode = 2, All = Track | Episode }
    [QueryParam("additional_types")] public AdditionalTypes Types { get; set; } = types;
}

public class PlayerResumePlaybackRequest : RequestParams
{
    [BodyParam("context_uri")] public string? ContextUri { get; set; }
    [BodyParam("uris")] public IList<string>? Uris { get; set; }
    [BodyParam("offset")] public Offset? OffsetParam { get; set; }

    public class Offset
    {
        public string? Uri { get; set; }
        public int? Position { get; set; }
    }
}

public class PlayerSeekToRequest(long positionMs) : RequestParams
{
    [QueryParam("position_ms")] public long PositionMs { get; set; } = positionMs;
}

public class PlayerTransferPlaybackRequest(IList<string> deviceIds) : RequestParams
{
    [BodyParam("device_ids")] public IList<string> DeviceIds { get; set; } = deviceIds;
    [BodyParam("play")] public bool? Play { get; set; }
}

public class PlayerAddToQueueRequest(string uri) : RequestParams
{
    [QueryParam("uri")] public string Uri { get; set; } = uri;
}

public class PlayerShuffleRequest(bool state) : RequestParams
{
    [QueryParam("state")] public bool State { get; set; } = state;
}

public class PlayerSetRepeatRequest(PlayerSetRepeatRequest.State state) : RequestParams
{
    public enum State { Track, Context, Off }
    [QueryParam("state")] public State StateParam { get; set; } = state;
}

public class LibraryCheckItemsRequest(IList<string> uris) : RequestParams
{
    [QueryParam("uris")] public IList<string> Uris { get; set; } = uris;
}
public class LibrarySaveItemsRequest(IList<string> uris) : LibraryCheckItemsRequest(uris) { }
public class LibraryRemoveItemsRequest(IList<string> uris) : LibraryCheckItemsRequest(uris) { }

public class SearchRequest(SearchRequest.Types type, string query) : RequestParams
{
    [Flags] public enum Types { Album = 1, Artist = 2, Playlist = 4, Track = 8 }
    [QueryParam("type")] public Types Type { get; set; } = type;
    [QueryParam("q")] public string Query { get; set; } = query;
    [QueryParam("limit")] public int? Limit { get; set; }
}

public class PKCETokenRequest(string clientId, string code, Uri redirectUri, string codeVerifier)
{
    public string ClientId { get; } = clientId;
    public string Code { get; } = code;
    public Uri RedirectUri { get; } = redirectUri;
    public string CodeVerifier { get; } = codeVerifier;
}

public class PKCETokenRefreshRequest(string clientId, string refreshToken)
{
    public string ClientId { get; } = clientId;
    public string RefreshToken { get; } = refreshToken;
}
