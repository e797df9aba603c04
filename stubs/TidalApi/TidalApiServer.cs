// Stand-in for the Tidal web API (v1) and its OAuth sign-in, on 127.0.0.1 only. It keeps one account
// (user 4711, country US) with a small library and answers the calls the plug-in makes:
//   GET  /authorize?...&redirect_uri=&code_challenge=&state=   signs the account in and redirects back with a code
//   POST /v1/oauth2/token   authorization_code (PKCE S256 checked) or refresh_token grant
//   GET  /v1/users/{id}/favorites/{tracks|albums|artists}, /v1/users/{id}/playlists, /v1/playlists/{uuid}/items,
//        /v1/albums/{id}/items, /v1/artists/{id}/albums, /v1/search?query=&types=   (bearer token and countryCode required)
// Lists are paged by limit/offset and carry totalNumberOfItems, as Tidal's do.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace TidalApi;

public sealed class TidalApiServer : IDisposable
{
    public const string UserId = "4711";
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string Challenge, string RedirectUri)> _codes = [];
    private readonly HashSet<string> _accessTokens = [];
    private readonly HashSet<string> _refreshTokens = [];
    private readonly object _lock = new();

    private static readonly JsonObject[] Artists =
    [
        Artist(1001, "Nils Frahm", "a1b2c3d4-0001"), Artist(1002, "Khruangbin", "a1b2c3d4-0002"), Artist(1003, "Hania Rani", "a1b2c3d4-0003"),
    ];
    private static readonly JsonObject[] Albums =
    [
        Album(2001, "All Melody", Artists[0], "c0ffee00-2001"), Album(2002, "Mordechai", Artists[1], "c0ffee00-2002"), Album(2003, "Esja", Artists[2], "c0ffee00-2003"),
    ];
    private static readonly JsonObject[] Tracks =
    [
        Track(3001, "Sunson", Albums[0], Artists[0], 552), Track(3002, "My Friend the Forest", Albums[0], Artists[0], 344),
        Track(3003, "Time (You and I)", Albums[1], Artists[1], 257), Track(3004, "So We Won't Forget", Albums[1], Artists[1], 227),
        Track(3005, "Eden", Albums[2], Artists[2], 298), Track(3006, "Glass", Albums[2], Artists[2], 241),
    ];
    private static readonly JsonObject[] Playlists =
    [
        Playlist("9f1c2e3a-0000-4000-8000-000000000001", "Evening Piano", "d00d0000-0001", 3001, 3005, 3006),
        Playlist("9f1c2e3a-0000-4000-8000-000000000002", "Road Trip", "d00d0000-0002", 3003, 3004, 3002),
    ];
    private readonly List<JsonObject> _favoriteTracks = [Tracks[0], Tracks[2], Tracks[4]];
    private readonly List<JsonObject> _favoriteAlbums = [Albums[1], Albums[2]];
    private readonly List<JsonObject> _favoriteArtists = [Artists[0], Artists[1]];

    private TidalApiServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
    }

    public string BaseAddress { get; }

    /// <summary>Every request's method and path with query, in arrival order.</summary>
    public List<string> Requests { get; } = [];

    public static TidalApiServer Start(int port)
    {
        var server = new TidalApiServer(port);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        lock (_lock) Requests.Add($"{request.HttpMethod} {request.Url!.PathAndQuery}");
        var query = request.QueryString;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        (int Status, JsonNode? Body) answer;
        try
        {
            if (path == "/authorize" && request.HttpMethod == "GET")
            {
                response.Redirect(Authorize(query));
                response.Close();
                return;
            }
            if (path == "/v1/oauth2/token" && request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream);
                answer = Token(HttpUtility.ParseQueryString(reader.ReadToEnd()));
            }
            else if (!path.StartsWith("/v1/") || request.HttpMethod != "GET")
                answer = (404, Error("not_found", "No such resource."));
            else if (!IsKnownToken(request.Headers["Authorization"]))
                answer = (401, Error("unauthorized", "The access token is missing or no longer valid."));
            else if (string.IsNullOrEmpty(query["countryCode"]))
                answer = (400, Error("invalid_request", "countryCode is required."));
            else
                answer = Api(path["/v1/".Length..].Split('/'), query);
        }
        catch (FormatException)
        {
            answer = (400, Error("invalid_request", "A parameter has the wrong format."));
        }
        var bytes = Encoding.UTF8.GetBytes(answer.Body?.ToJsonString() ?? "");
        response.StatusCode = answer.Status;
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes);
        response.Close();
    }

    /// <summary>The account's sign-in page: the stand-in's one account is signed in at once.</summary>
    private string Authorize(NameValueCollection query)
    {
        var redirect = query["redirect_uri"] ?? throw new FormatException();
        if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]))
            return $"{redirect}?error=invalid_request&error_description={Uri.EscapeDataString("PKCE with S256 is required.")}&state={query["state"]}";
        var code = RandomNumberGenerator.GetHexString(24);
        // The code stays valid until it is redeemed, with no time limit, while Tidal's
        // authorization codes expire shortly after they are issued.
        lock (_lock) _codes[code] = (query["code_challenge"]!, redirect);
        return $"{redirect}?code={code}&state={Uri.EscapeDataString(query["state"] ?? "")}";
    }

    private (int, JsonNode?) Token(NameValueCollection form)
    {
        lock (_lock)
        {
            if (form["grant_type"] == "authorization_code")
            {
                // This grant and the refresh grant read no client_id or client secret, which
                // Tidal's token endpoint requires.
                if (form["code"] is not { } code || !_codes.Remove(code, out var issued) || issued.RedirectUri != form["redirect_uri"]
                    || Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_') != issued.Challenge)
                    return (400, Error("invalid_grant", "The authorization code is not valid."));
                var refresh = RandomNumberGenerator.GetHexString(32);
                _refreshTokens.Add(refresh);
                return (200, TokenAnswer(refresh));
            }
            if (form["grant_type"] == "refresh_token")
                return form["refresh_token"] is { } token && _refreshTokens.Contains(token)
                    ? (200, TokenAnswer(null))
                    : (400, Error("invalid_grant", "The refresh token is not valid."));
            return (400, Error("unsupported_grant_type", "Unsupported grant type."));
        }
    }

    private JsonObject TokenAnswer(string? refreshToken)
    {
        var access = RandomNumberGenerator.GetHexString(32);
        _accessTokens.Add(access);
        var answer = new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = 86400, ["user_id"] = int.Parse(UserId),
            ["user"] = new JsonObject { ["userId"] = int.Parse(UserId), ["countryCode"] = "US", ["username"] = "listener@example.com" },
        };
        if (refreshToken is not null) answer["refresh_token"] = refreshToken;
        return answer;
    }

    private bool IsKnownToken(string? authorization)
    {
        // The stub never removes an access token, so one keeps working until the server stops,
        // even though the token answer says it expires in 86400 seconds; Tidal rejects an expired
        // token with 401.
        lock (_lock) return authorization is { } value && value.StartsWith("Bearer ") && _accessTokens.Contains(value["Bearer ".Length..]);
    }

    private (int, JsonNode?) Api(string[] path, NameValueCollection query)
    {
        var limit = int.Parse(query["limit"] ?? "10");
        var offset = int.Parse(query["offset"] ?? "0");
        switch (path)
        {
            case ["users", var user, ..] when user != UserId:
                return (403, Error("forbidden", "This user's data is not available to the token."));
            case ["users", _, "favorites", var kind]:
                List<JsonObject>? favorites = kind switch { "tracks" => _favoriteTracks, "albums" => _favoriteAlbums, "artists" => _favoriteArtists, _ => null };
                return favorites is null ? (404, Error("not_found", "No such resource.")) : (200, Page(favorites.Select(Wrapped), limit, offset));
            case ["users", _, "playlists"]:
                return (200, Page(Playlists, limit, offset));
            case ["playlists", var uuid, "items"]:
                var playlist = Playlists.FirstOrDefault(p => (string)p["uuid"]! == uuid);
                return playlist is null ? (404, Error("not_found", "Playlist not found."))
                    : (200, Page(playlist["trackIds"]!.AsArray().Select(id => Wrapped(Tracks.First(t => (int)t["id"]! == (int)id!))), limit, offset));
            case ["albums", var albumId, "items"]:
                return !Albums.Any(a => a["id"]!.ToString() == albumId) ? (404, Error("not_found", "Album not found."))
                    : (200, Page(Tracks.Where(t => t["album"]!["id"]!.ToString() == albumId).Select(Wrapped), limit, offset));
            case ["artists", var artistId, "albums"]:
                return !Artists.Any(a => a["id"]!.ToString() == artistId) ? (404, Error("not_found", "Artist not found."))
                    : (200, Page(Albums.Where(a => a["artists"]![0]!["id"]!.ToString() == artistId), limit, offset));
            case ["search"]:
                return (200, Search(query["query"] ?? "", (query["types"] ?? "ARTISTS,ALBUMS,TRACKS,PLAYLISTS").Split(','), limit, offset));
            default:
                return (404, Error("not_found", "No such resource."));
        }
    }

    private static JsonObject Search(string text, string[] types, int limit, int offset)
    {
        bool Hit(JsonNode? value) => value?.ToString().Contains(text, StringComparison.OrdinalIgnoreCase) == true;
        var result = new JsonObject();
        if (types.Contains("ARTISTS")) result["artists"] = Page(Artists.Where(a => Hit(a["name"])), limit, offset);
        if (types.Contains("ALBUMS")) result["albums"] = Page(Albums.Where(a => Hit(a["title"]) || Hit(a["artists"]![0]!["name"])), limit, offset);
        if (types.Contains("TRACKS")) result["tracks"] = Page(Tracks.Where(t => Hit(t["title"]) || Hit(t["artists"]![0]!["name"])), limit, offset);
        if (types.Contains("PLAYLISTS")) result["playlists"] = Page(Playlists.Where(p => Hit(p["title"])), limit, offset);
        return result;
    }

    private static JsonObject Page(IEnumerable<JsonObject> items, int limit, int offset)
    {
        var all = items.ToList();
        return new JsonObject
        {
            ["limit"] = limit, ["offset"] = offset, ["totalNumberOfItems"] = all.Count,
            ["items"] = new JsonArray(all.Skip(offset).Take(limit).Select(item => item.DeepClone()).ToArray()),
        };
    }

    private static JsonObject Wrapped(JsonObject item) => new() { ["created"] = "2024-05-01T12:00:00.000+0000", ["item"] = item.DeepClone() };

    /// <summary>
    /// Here status and subStatus are always 0, whereas Tidal's error bodies carry the HTTP status
    /// code and a numeric sub-code.
    /// </summary>
    private static JsonObject Error(string code, string message) => new() { ["status"] = 0, ["subStatus"] = 0, ["error"] = code, ["userMessage"] = message };

    private static JsonObject Artist(int id, string name, string picture) => new() { ["id"] = id, ["name"] = name, ["picture"] = picture };

    private static JsonObject Album(int id, string title, JsonObject artist, string cover) => new()
    {
        ["id"] = id, ["title"] = title, ["cover"] = cover,
        ["artist"] = artist.DeepClone(), ["artists"] = new JsonArray(artist.DeepClone()),
    };

    private static JsonObject Track(int id, string title, JsonObject album, JsonObject artist, int duration) => new()
    {
        ["id"] = id, ["title"] = title, ["duration"] = duration,
        ["album"] = new JsonObject { ["id"] = album["id"]!.DeepClone(), ["title"] = album["title"]!.DeepClone(), ["cover"] = album["cover"]!.DeepClone() },
        ["artists"] = new JsonArray(artist.DeepClone()),
    };

    private static JsonObject Playlist(string uuid, string title, string image, params int[] trackIds) => new()
    {
        ["uuid"] = uuid, ["title"] = title, ["squareImage"] = image, ["numberOfTracks"] = trackIds.Length,
        ["trackIds"] = new JsonArray(trackIds.Select(id => (JsonNode)id).ToArray()),
    };

    public void Dispose() => _listener.Close();
}
