// Replacement for SpotifyAPI.Web's Http layer (SpotifyAPI.Web.Http): request/response types, the HttpClient-based
// IHTTPClient, and the authenticator / retry-handler hooks the plug-in implements.
using System.Net;
using System.Text;

namespace SpotifyAPI.Web.Http;

public interface IRequest
{
    Uri BaseAddress { get; }
    Uri Endpoint { get; }
    IDictionary<string, string> Headers { get; }
    IDictionary<string, string> Parameters { get; }
    HttpMethod Method { get; }
    object? Body { get; set; }
}

public interface IResponse
{
    object? Body { get; }
    IReadOnlyDictionary<string, string> Headers { get; }
    HttpStatusCode StatusCode { get; }
    string? ContentType { get; }
}

public class Request(Uri baseAddress, Uri endpoint, HttpMethod method, IDictionary<string, string> headers, IDictionary<string, string> parameters) : IRequest
{
    public Request(Uri baseAddress, Uri endpoint, HttpMethod method) : this(baseAddress, endpoint, method, new Dictionary<string, string>(), new Dictionary<string, string>()) { }

    public Uri BaseAddress { get; set; } = baseAddress;
    public Uri Endpoint { get; set; } = endpoint;
    public IDictionary<string, string> Headers { get; } = headers;
    public IDictionary<string, string> Parameters { get; } = parameters;
    public HttpMethod Method { get; set; } = method;
    public object? Body { get; set; }
}

public class Response(IReadOnlyDictionary<string, string> headers) : IResponse
{
    public object? Body { get; set; }
    public IReadOnlyDictionary<string, string> Headers { get; } = headers;
    public HttpStatusCode StatusCode { get; set; }
    public string? ContentType { get; set; }
}

public interface IHTTPClient : IDisposable
{
    Task<IResponse> DoRequest(IRequest request, CancellationToken cancel = default);
    void SetRequestTimeout(TimeSpan timeout);
}

public interface IAuthenticator
{
    Task Apply(IRequest request, IAPIConnector apiConnector);
}

public interface IRetryHandler
{
    delegate Task<IResponse> RetryFunc(IRequest request, CancellationToken cancel = default);

    Task<IResponse> HandleRetry(IRequest request, IResponse response, RetryFunc retry, CancellationToken cancel = default);
}

/// <summary>Sends requests with System.Net.Http: query from Parameters, body as HttpContent or JSON text.</summary>
public class NetHttpClient : IHTTPClient
{
    private readonly HttpClient _httpClient = new();

    public async Task<IResponse> DoRequest(IRequest request, CancellationToken cancel = default)
    {
        var uri = new Uri(request.BaseAddress, request.Endpoint);
        if (request.Parameters.Count > 0)
            uri = new Uri(uri + "?" + string.Join("&", request.Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
        using var message = new HttpRequestMessage(request.Method, uri);
        foreach (var header in request.Headers)
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        message.Content = request.Body switch
        {
            HttpContent content => content,
            string text => new StringContent(text, Encoding.UTF8, "application/json"),
            _ => null
        };
        using var reply = await _httpClient.SendAsync(message, cancel).ConfigureAwait(false);
        var headers = reply.Headers.Concat(reply.Content.Headers).ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase);
        return new Response(headers)
        {
            StatusCode = reply.StatusCode,
            ContentType = reply.Content.Headers.ContentType?.MediaType,
            Body = await reply.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)
        };
    }

    public void SetRequestTimeout(TimeSpan timeout) => _httpClient.Timeout = timeout;

    public void Dispose() => _httpClient.Dispose();
}
