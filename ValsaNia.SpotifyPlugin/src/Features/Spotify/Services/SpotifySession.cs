/*
 * Authenticates SpotifyAPI.Web requests with a bearer token and retries a request once after a 401
 * response. The access token is refreshed when it is missing, when it is within 30 seconds of
 * expiry, or when it is exactly the header the server rejected. One semaphore serializes every
 * token read and refresh, and each refreshed token set is handed to the save callback. An
 * invalid_grant refresh failure, or a call to Invalidate, marks the session as ended; from then on
 * every authorization attempt throws OperationCanceledException.
 */
using ValsaNia.Features.Spotify.Services;
using SpotifyAPI.Web;
using SpotifyAPI.Web.Http;
using System.Net;
using System.Text.Json;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services
{
    internal sealed class SpotifySession(SpotifyTokens tokens, OAuthClient oauth, string clientId, string clientSecret, Action<SpotifySession, SpotifyTokens> saveTokens, Action<SpotifySession> onInvalidGrant) : IAuthenticator, IRetryHandler
    {
        private readonly OAuthClient _oauth = oauth;
        private readonly string _clientId = clientId;
        private readonly string _clientSecret = clientSecret;
        private readonly Action<SpotifySession, SpotifyTokens> _saveTokens = saveTokens;
        private readonly Action<SpotifySession> _onInvalidGrant = onInvalidGrant;
        private readonly SemaphoreSlim _refreshLock = new(1, 1);
        private SpotifyTokens _tokens = tokens;
        /// <summary>
        /// The field is volatile because Invalidate sets it without taking the refresh lock, and
        /// readers inside the lock must see that write.
        /// </summary>
        private volatile bool _invalidated;

        public void Invalidate() => _invalidated = true;

        public async Task Apply(IRequest request, IAPIConnector apiConnector) => request.Headers["Authorization"] = await GetAuthorizationAsync(null, CancellationToken.None).ConfigureAwait(false);

        public async Task<IResponse> HandleRetry(IRequest request, IResponse response, IRetryHandler.RetryFunc retry, CancellationToken cancel)
        {
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            // The rejected header lets concurrent 401 responses share one refresh: the first
            // caller refreshes, and a later caller whose rejected header no longer matches the
            // current token simply retries with the new one.
            request.Headers.TryGetValue("Authorization", out string? rejectedAuthorization);
            await GetAuthorizationAsync(rejectedAuthorization, cancel).ConfigureAwait(false);
            return await retry(request, cancel).ConfigureAwait(false);
        }

        private async Task<string> GetAuthorizationAsync(string? rejectedAuthorization, CancellationToken cancel)
        {
            await _refreshLock.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                ThrowIfInvalidated();
                string authorization = "Bearer " + _tokens.AccessToken;
                // For example, with ExpiresAt ten seconds away, the 30 second margin forces a
                // refresh before the token is sent.
                if (string.IsNullOrEmpty(_tokens.AccessToken) ||
                    _tokens.ExpiresAt <= DateTime.UtcNow.AddSeconds(30) ||
                    rejectedAuthorization == authorization)
                {
                    await RefreshAsync(cancel).ConfigureAwait(false);
                    authorization = "Bearer " + _tokens.AccessToken;
                }

                return authorization;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private async Task RefreshAsync(CancellationToken cancel)
        {
            AuthorizationCodeRefreshResponse response;
            try
            {
                response = await _oauth.RequestToken(
                    new AuthorizationCodeRefreshRequest(_clientId, _clientSecret, _tokens.RefreshToken),
                    cancel).ConfigureAwait(false);
            }
            catch (APIException exception) when (IsInvalidGrant(exception))
            {
                // The session is marked before the callback, so calls waiting on the lock already
                // throw; the original exception is then rethrown to this caller.
                _invalidated = true;
                _onInvalidGrant(this);
                throw;
            }

            // Invalidate may have run during the token request; in that case the new tokens are
            // dropped instead of replacing or saving the old ones.
            ThrowIfInvalidated();
            if (string.IsNullOrEmpty(response.AccessToken))
            {
                throw new InvalidOperationException("Spotify returned an empty access token.");
            }
            // A response without a refresh token keeps the current one; an ExpiresIn of 3600 gives
            // an expiry one hour from the local UTC clock.
            _tokens = new SpotifyTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = string.IsNullOrEmpty(response.RefreshToken) ? _tokens.RefreshToken : response.RefreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(response.ExpiresIn)
            };
            _saveTokens(this, _tokens);
        }

        private static bool IsInvalidGrant(APIException exception)
        {
            // Only a 400 whose body is a JSON object with error equal to invalid_grant counts; any
            // other failure, including unparsable JSON, passes through without invalidating the
            // session.
            if (exception.Response?.StatusCode != HttpStatusCode.BadRequest || exception.Response.Body is not string body)
            {
                return false;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                return document.RootElement.ValueKind == JsonValueKind.Object &&
                       document.RootElement.TryGetProperty("error", out JsonElement error) &&
                       error.ValueKind == JsonValueKind.String &&
                       error.GetString() == "invalid_grant";
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private void ThrowIfInvalidated()
        {
            if (_invalidated)
            {
                throw new OperationCanceledException("This Spotify session is no longer active.");
            }
        }
    }
}
