/*
 * Authenticates SpotifyAPI requests with a bearer token and refreshes that token behind a
 * single-entry lock, so concurrent callers share one refresh. Apply stamps each request, and
 * HandleRetry answers a 401 by forcing a refresh when the rejected header still matches the
 * current token before retrying. Each refreshed token set replaces _tokens and is passed to the
 * save callback. An invalid_grant reply or a call to Invalidate marks the session dead, and from
 * then on every authorization attempt throws OperationCanceledException.
 */
using System.Net;
using System.Text.Json;
using ValsaNia.Features.Spotify.Services;
using Microsoft.Extensions.Logging;
using SpotifyAPI.Web;
using SpotifyAPI.Web.Http;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

/// <summary>
/// A SpotifyAPI authenticator which owns refresh and persistence of rotated refresh tokens, including across concurrent calls.
/// </summary>
internal sealed class SpotifySession(
    SpotifyTokens tokens,
    OAuthClient oauth,
    Action<SpotifySession, SpotifyTokens> saveTokens,
    Action<SpotifySession> onInvalidGrant) : IAuthenticator, IRetryHandler
{
    private readonly OAuthClient _oauth = oauth;
    private readonly Action<SpotifySession, SpotifyTokens> _saveTokens = saveTokens;
    private readonly Action<SpotifySession> _onInvalidGrant = onInvalidGrant;
    /// <summary>
    /// Only one caller can check and refresh at a time; callers queued behind a refresh see the new
    /// token and skip refreshing.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private SpotifyTokens _tokens = tokens;
    /// <summary>
    /// Volatile because Invalidate and the refresh path can set it from other threads without
    /// taking the lock.
    /// </summary>
    private volatile bool _invalidated;

    public void Invalidate()
    {
        _invalidated = true;
    }

    public async Task Apply(IRequest request, IAPIConnector apiConnector)
    {
        // Passes no rejected header, so only a missing or nearly expired token causes a refresh
        // here.
        request.Headers["Authorization"] =
            await GetAuthorizationAsync(null, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task<IResponse> HandleRetry(
        IRequest request,
        IResponse response,
        IRetryHandler.RetryFunc retry,
        CancellationToken cancel)
    {
        // Every other status passes through unchanged.
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;

        // If the header is absent, rejected is null and only expiry can force the refresh; the
        // returned header value is not used here.
        request.Headers.TryGetValue("Authorization", out var rejected);
        await GetAuthorizationAsync(rejected, cancel).ConfigureAwait(false);
        return await retry.Invoke(request, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Ensures an access token is present. Live playback checks call repeatedly during an active session, so an
    /// expiry-only check would never notice that Spotify has revoked that session.
    /// </summary>
    private async Task<string> GetAuthorizationAsync(string? rejectedAuthorization, CancellationToken cancel)
    {
        // A rejected (401) request forces a refresh even if the local expiry says the token is still usable.
        await _refreshLock.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // Checked inside the lock so a caller that waited through an invalidation fails
            // instead of using the token.
            ThrowIfInvalidated();
            var authorization = "Bearer " + _tokens.AccessToken;
            // The 30-second margin refreshes early: a token that expires 20 seconds from now is
            // refreshed. A rejected header equal to the current one forces a refresh, but one that
            // differs means another caller has already refreshed.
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
        PKCETokenResponse response;
        try
        {
            response = await _oauth
                .RequestToken(new PKCETokenRefreshRequest(_tokens.ClientId, _tokens.RefreshToken), cancel)
                .ConfigureAwait(false);
        }
        catch (APIException exception) when (IsInvalidGrant(exception))
        {
            // Marked dead before the callback runs and the exception is rethrown, so later callers
            // fail fast in ThrowIfInvalidated.
            _invalidated = true;
            _onInvalidGrant(this);
            throw;
        }
        // The session may have been invalidated while the request was in flight; the response is
        // then dropped and not saved.
        ThrowIfInvalidated();
        if (string.IsNullOrEmpty(response.AccessToken))
            throw new InvalidOperationException("Spotify returned an empty access token.");

        _tokens = new SpotifyTokens
        {
            ClientId = _tokens.ClientId,
            AccessToken = response.AccessToken,
            // Spotify rotates refresh tokens; an omitted one means the previous one remains valid.
            RefreshToken = string.IsNullOrEmpty(response.RefreshToken)
                ? _tokens.RefreshToken
                : response.RefreshToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(response.ExpiresIn)
        };
        // Runs while GetAuthorizationAsync still holds the lock, so saves happen one at a time and
        // in refresh order.
        _saveTokens(this, _tokens);
    }

    private static bool IsInvalidGrant(APIException exception)
    {
        // Only a 400 response with a string body can count as invalid_grant.
        if (exception.Response is not { StatusCode: HttpStatusCode.BadRequest, Body: string body }) return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.String &&
                   error.GetString() == "invalid_grant";
        }
        catch (JsonException)
        {
            // A body that is not JSON is treated as some other failure.
            return false;
        }
    }

    private void ThrowIfInvalidated()
    {
        if (_invalidated)
            throw new OperationCanceledException("This Spotify session is no longer active.");
    }
}
