// Replacement for the core of the SpotifyAPI.Web library: configuration, the API connector (authenticator, retry
// handler, errors), JSON, the request-parameter base and the Web API addresses. Written from the plug-in's calls.
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SpotifyAPI.Web.Http;

namespace SpotifyAPI.Web;

/// <summary>
/// Web API and accounts addresses. The environment variable SPOTIFY_WEB_API_SERVER (e.g. http://127.0.0.1:5090/)
/// names one server for both (API under v1/, sign-in page at authorize, tokens at api/token); unset, Spotify's own.
/// </summary>
public static class SpotifyUrls
{
    /// <summary>
    /// The variable is read on every access, so changing it redirects later requests and sign-ins;
    /// the library's addresses are fixed.
    /// </summary>
    private static Uri? Server => Environment.GetEnvironmentVariable("SPOTIFY_WEB_API_SERVER") is { Length: > 0 } server
        ? new Uri(server.TrimEnd('/') + "/") : null;

    public static Uri APIV1 => Server is { } server ? new Uri(server, "v1/") : new Uri("https://api.spotify.com/v1/");
    public static Uri Authorize => Server is { } server ? new Uri(server, "authorize") : new Uri("https://accounts.spotify.com/authorize");
    public static Uri OAuthToken => Server is { } server ? new Uri(server, "api/token") : new Uri("https://accounts.spotify.com/api/token");
}

public sealed record SpotifyClientConfig(Uri BaseAddress, IAuthenticator? Authenticator, IHTTPClient HTTPClient, IRetryHandler? RetryHandler)
{
    public static SpotifyClientConfig CreateDefault() => new(SpotifyUrls.APIV1, null, new NetHttpClient(), null);

    public SpotifyClientConfig WithHTTPClient(IHTTPClient httpClient) => this with { HTTPClient = httpClient };
    public SpotifyClientConfig WithRetryHandler(IRetryHandler? retryHandler) => this with { RetryHandler = retryHandler };
    public SpotifyClientConfig WithAuthenticator(IAuthenticator authenticator) => this with { Authenticator = authenticator };
    public SpotifyClientConfig WithToken(string token, string tokenType = "Bearer") => WithAuthenticator(new TokenAuthenticator(token, tokenType));
}

public class TokenAuthenticator(string token, string tokenType) : IAuthenticator
{
    public Task Apply(IRequest request, IAPIConnector apiConnector)
    {
        request.Headers["Authorization"] = $"{tokenType} {token}";
        return Task.CompletedTask;
    }
}

public interface IAPIConnector
{
    Task<T> SendAPIRequest<T>(Uri uri, HttpMethod method, IDictionary<string, string>? parameters = null, object? body = null, CancellationToken cancel = default);
}

/// <summary>Builds each request, applies the authenticator, hands the response to the retry handler and turns 4xx/5xx into APIException.</summary>
public class APIConnector(Uri baseAddress, IAuthenticator? authenticator, IHTTPClient httpClient, IRetryHandler? retryHandler) : IAPIConnector
{
    public async Task<T> SendAPIRequest<T>(Uri uri, HttpMethod method, IDictionary<string, string>? parameters = null, object? body = null, CancellationToken cancel = default)
    {
        var response = await SendRawRequest(uri, method, parameters, body, cancel).ConfigureAwait(false);
        return response.StatusCode != HttpStatusCode.NoContent && response.Body is string { Length: > 0 } text
            ? JsonSerializer.Deserialize<T>(text, Json.Options)!
            : default!;
    }

    /// <summary>Commands answer true when Spotify answers 204 No Content, as the library does.</summary>
    public async Task<bool> SendCommand(Uri uri, HttpMethod method, IDictionary<string, string>? parameters = null, object? body = null, CancellationToken cancel = default) =>
        (await SendRawRequest(uri, method, parameters, body, cancel).ConfigureAwait(false)).StatusCode == HttpStatusCode.NoContent;

    private async Task<IResponse> SendRawRequest(Uri uri, HttpMethod method, IDictionary<string, string>? parameters, object? body, CancellationToken cancel)
    {
        var request = new Request(baseAddress, uri, method, new Dictionary<string, string>(), parameters ?? new Dictionary<string, string>()) { Body = body };
        if (authenticator != null)
            await authenticator.Apply(request, this).ConfigureAwait(false);
        var response = await httpClient.DoRequest(request, cancel).ConfigureAwait(false);
        if (retryHandler != null)
            response = await retryHandler.HandleRetry(request, response, async (retry, token) =>
            {
                if (authenticator != null)
                    await authenticator.Apply(retry, this).ConfigureAwait(false);
                return await httpClient.DoRequest(retry, token).ConfigureAwait(false);
            }, cancel).ConfigureAwait(false);
        // Every status of 400 or more gives a plain APIException; the library throws
        // APIUnauthorizedException for 401 and APITooManyRequestsException for 429, so handlers
        // for those types never run here.
        if ((int)response.StatusCode >= 400)
            throw new APIException(response);
        return response;
    }
}

public class APIException(IResponse? response) : Exception(ParseMessage(response))
{
    public IResponse? Response { get; } = response;

    /// <summary>Web API errors carry {"error":{"message"}}, accounts errors {"error","error_description"}.</summary>
    private static string ParseMessage(IResponse? response)
    {
        try
        {
            if (response?.Body is string { Length: > 0 } body && JsonNode.Parse(body) is JsonObject json)
                return json["error"] is JsonObject error ? (string?)error["message"] ?? "" : (string?)json["error_description"] ?? (string?)json["error"] ?? "";
        }
        catch (JsonException)
        {
        }
        return $"Spotify answered {(int?)response?.StatusCode}";
    }
}

internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new PlayableItemConverter() }
    };
}

/// <summary>Reads a track or an episode by its "type".</summary>
internal sealed class PlayableItemConverter : JsonConverter<IPlayableItem>
{
    public override IPlayableItem? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var element = JsonElement.ParseValue(ref reader);
        if (element.ValueKind != JsonValueKind.Object) return null;
        return element.TryGetProperty("type", out var type) && type.GetString() == "track"
            ? element.Deserialize<FullTrack>(options)
            : element.Deserialize<FullEpisode>(options);
    }

    public override void Write(Utf8JsonWriter writer, IPlayableItem value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class QueryParamAttribute(string key) : Attribute
{
    public string Key { get; } = key;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class BodyParamAttribute(string key) : Attribute
{
    public string Key { get; } = key;
}

/// <summary>Request objects: properties marked QueryParam go into the query, BodyParam into a JSON body; nulls are left out.</summary>
public abstract class RequestParams
{
    public Dictionary<string, string> BuildQueryParams() =>
        Marked<QueryParamAttribute>().ToDictionary(p => p.Attribute.Key, p => Text(p.Value));

    public string BuildBodyParams()
    {
        var body = new JsonObject();
        foreach (var (key, value) in Marked<BodyParamAttribute>().Select(p => (p.Attribute.Key, p.Value)))
            body[key] = JsonSerializer.SerializeToNode(value, Json.Options);
        return body.ToJsonString();
    }

    private IEnumerable<(TAttribute Attribute, object Value)> Marked<TAttribute>() where TAttribute : Attribute =>
        GetType().GetProperties()
            .Select(p => (Attribute: p.GetCustomAttribute<TAttribute>(), Value: p.GetValue(this)))
            .Where(p => p.Attribute != null && p.Value != null)
            .Select(p => (p.Attribute!, p.Value!));

    /// <summary>Flag enums become their single-flag names joined by commas ("track,episode"), other enums their lower-case name.</summary>
    private static string Text(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        Enum flags when flags.GetType().IsDefined(typeof(FlagsAttribute)) => string.Join(",",
            Enum.GetValues(flags.GetType()).Cast<Enum>()
                .Where(f => Convert.ToInt64(f) is var bit && bit != 0 && (bit & (bit - 1)) == 0 && flags.HasFlag(f))
                .Select(f => f.ToString().ToLowerInvariant())),
        Enum single => single.ToString().ToLowerInvariant(),
        IEnumerable<string> list => string.Join(",", list),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };
}
