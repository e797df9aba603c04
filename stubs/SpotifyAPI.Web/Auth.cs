// Replacement for SpotifyAPI.Web's sign-in pieces: the accounts token client (PKCE code exchange and refresh),
// the authorize-page address, scopes, PKCE codes, and (SpotifyAPI.Web.Auth) the local callback listener.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SpotifyAPI.Web
{
    public class OAuthClient(SpotifyClientConfig config)
    {
        private readonly APIConnector _api = new(SpotifyUrls.OAuthToken, null, config.HTTPClient, null);

        public Task<PKCETokenResponse> RequestToken(PKCETokenRequest request, CancellationToken cancel = default) => Send(new()
        {
            ["client_id"] = request.ClientId,
            ["grant_type"] = "authorization_code",
            ["code"] = request.Code,
            ["redirect_uri"] = request.RedirectUri.ToString(),
            ["code_verifier"] = request.CodeVerifier
        }, cancel);

        public Task<PKCETokenResponse> RequestToken(PKCETokenRefreshRequest request, CancellationToken cancel = default) => Send(new()
        {
            ["client_id"] = request.ClientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = request.RefreshToken
        }, cancel);

        private Task<PKCETokenResponse> Send(Dictionary<string, string> form, CancellationToken cancel) =>
            _api.SendAPIRequest<PKCETokenResponse>(new Uri("", UriKind.Relative), HttpMethod.Post, body: new FormUrlEncodedContent(form), cancel: cancel);
    }

    public class LoginRequest(Uri redirectUri, string clientId, LoginRequest.ResponseType responseType)
    {
        public enum ResponseType { Code, Token }

        public string? State { get; set; }
        public ICollection<string>? Scope { get; set; }
        public string? CodeChallenge { get; set; }
        public string? CodeChallengeMethod { get; set; }

        public Uri ToUri()
        {
            var query = new List<string>
            {
                "client_id=" + Uri.EscapeDataString(clientId),
                "response_type=" + responseType.ToString().ToLowerInvariant(),
                "redirect_uri=" + Uri.EscapeDataString(redirectUri.ToString())
            };
            if (State != null) query.Add("state=" + Uri.EscapeDataString(State));
            if (Scope != null) query.Add("scope=" + Uri.EscapeDataString(string.Join(" ", Scope)));
            if (CodeChallenge != null) query.Add("code_challenge=" + Uri.EscapeDataString(CodeChallenge));
            if (CodeChallengeMethod != null) query.Add("code_challenge_method=" + Uri.EscapeDataString(CodeChallengeMethod));
            return new Uri(SpotifyUrls.Authorize + "?" + string.Join("&", query));
        }
    }

    public static class Scopes
    {
        public const string UserLibraryModify = "user-library-modify";
        public const string UserLibraryRead = "user-library-read";
        public const string UserReadCurrentlyPlaying = "user-read-currently-playing";
        public const string UserReadPlaybackState = "user-read-playback-state";
        public const string UserModifyPlaybackState = "user-modify-playback-state";
        public const string PlaylistReadPrivate = "playlist-read-private";
        public const string PlaylistReadCollaborative = "playlist-read-collaborative";
    }

    public static class PKCEUtil
    {
        private const string VerifierChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        /// <summary>A random verifier (43..128 characters) and its S256 challenge (base64url of SHA-256).</summary>
        public static (string verifier, string challenge) GenerateCodes(int length = 100)
        {
            if (length is < 43 or > 128) throw new ArgumentOutOfRangeException(nameof(length));
            var verifier = RandomNumberGenerator.GetString(VerifierChars, length);
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return (verifier, challenge);
        }
    }

    public class AuthorizationCodeResponse(string code)
    {
        public string Code { get; set; } = code;
        public string? State { get; set; }
    }
}

namespace SpotifyAPI.Web.Auth
{
    /// <summary>
    /// Listens on http://127.0.0.1:{port}/ for the browser's return to the redirect address and raises
    /// AuthorizationCodeReceived (?code=) or ErrorReceived (?error=), each with the request's state.
    /// </summary>
    public class EmbedIOAuthServer(Uri baseUri, int port) : IDisposable
    {
        private readonly HttpListener _listener = new() { Prefixes = { $"http://127.0.0.1:{port}/" } };

        public event Func<object, AuthorizationCodeResponse, Task>? AuthorizationCodeReceived;
        public event Func<object, string, string?, Task>? ErrorReceived;

        public Task Start()
        {
            _listener.Start();
            _ = ServeAsync();
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            if (_listener.IsListening) _listener.Stop();
            return Task.CompletedTask;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The callback gets a fixed page, and only its ?code= or ?error= query is read.
                // Browsers never send a URL fragment, so a sign-in with the Token response type
                // raises nothing here. SpotifyAPI.Web's server instead serves a page whose script
                // passes such a token on to its ImplicitGrantReceived event.
                var query = context.Request.QueryString;
                var isCallback = context.Request.Url?.AbsolutePath == baseUri.AbsolutePath;
                var page = Encoding.UTF8.GetBytes(isCallback ? "<html><body>Spotify sign-in finished. You can close this window.</body></html>" : "Not found");
                context.Response.StatusCode = isCallback ? 200 : 404;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(page);
                context.Response.Close();
                if (!isCallback) continue;
                if (query["error"] is { } error && ErrorReceived is { } onError)
                    await onError(this, error, query["state"]);
                else if (query["code"] is { } code && AuthorizationCodeReceived is { } onCode)
                    await onCode(this, new AuthorizationCodeResponse(code) { State = query["state"] });
            }
        }

        public void Dispose() => _listener.Close();
    }
}
