/*
 * Links the plugin to a Spotify account through an OAuth PKCE browser login, keeps that session
 * alive, and exposes playback, library, device and queue controls built on the Spotify Web API
 * client. Either StartLoginAsync or TryRestoreSessionAsync builds a SpotifySession from tokens and
 * swaps it in under _sessionLock. The service is then marked Connected and a timer starts that
 * polls the current track every three seconds and raises CurrentTrackChanged. Token callbacks from
 * a session write to the secret store only while that session is still current. API failures go
 * through HandleSpotifyExceptionAsync, which throttles identical warnings, and successes reset
 * that throttling for the calling member.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Extensions.Logging;

using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Diagnostics;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;

using SpotifyAPI.Web;
using SpotifyAPI.Web.Auth;

using AudioSourceTransport = ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

/// <summary>
/// The optional TimeProvider drives the login timeout, the poll timer and the failure tracker, and
/// falls back to the system clock when none is given.
/// </summary>
internal class SpotifyService(ISecretService secretService, INotificationService notificationService,
    ILogger<SpotifyService> logger, SpotifyHttpClient httpClient, TimeProvider? timeProvider = null) : ISpotifyService, IDisposable
{
    /// <summary>
    /// The login request, the token exchange and the local callback server all use this one URI,
    /// because the code exchange is only accepted when its redirect URI matches the one used to
    /// authorize.
    /// </summary>
    internal static readonly Uri RedirectUri = new("http://127.0.0.1:5000/callback");
    /// <summary>
    /// ClearTokens writes an empty record under this name, while a rejected refresh writes a record
    /// that keeps only the client ID.
    /// </summary>
    private const string SpotifyTokensSecretName = "SpotifyTokens";

    /// <summary>
    /// Serializes whole restore attempts, including the awaited profile check, which a lock
    /// statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _restoreLock = new(1, 1);
    /// <summary>
    /// Guards _session, _spotify, _status, _clientId, _loginCancellation and _disposed while they
    /// change; it is never held across an await.
    /// </summary>
    private readonly object _sessionLock = new();
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Failures are grouped by exception type, HTTP status and socket error, so a timeout and a 401
    /// in the same operation are counted separately.
    /// </summary>
    private readonly RepeatedFailureTracker<(Type Exception, HttpStatusCode? HttpStatus, SocketError? Socket)> _failures =
        new(timeProvider ?? TimeProvider.System);
    /// <summary>
    /// Retries are disabled in the base config; CreateSession later plugs the session in as both
    /// authenticator and retry handler.
    /// </summary>
    private readonly SpotifyClientConfig _clientConfig = SpotifyClientConfig.CreateDefault()
        .WithHTTPClient(httpClient)
        .WithRetryHandler(null);
    /// <summary>
    /// The OAuth client has its own config with no authenticator, since token requests must not go
    /// through a session.
    /// </summary>
    private readonly OAuthClient _oauth = new(SpotifyClientConfig.CreateDefault()
        .WithHTTPClient(httpClient)
        .WithRetryHandler(null));
    /// <summary>
    /// Callbacks compare their session with this field by reference to tell whether they have been
    /// superseded.
    /// </summary>
    private SpotifySession? _session;
    /// <summary>
    /// Non-null while StartLoginAsync runs; it blocks a second login and any restore, and
    /// ClearTokens and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? _loginCancellation;
    /// <summary>
    /// Flag set to 1 through Interlocked while a poll is running, so overlapping timer ticks are
    /// skipped.
    /// </summary>
    private int _pollInProgress;
    private bool _disposed;
    private ITimer? _pollTimer;
    private string _clientId = string.Empty;
    private SpotifyClient? _spotify;
    private SpotifyServiceStatus _status = SpotifyServiceStatus.NotLinked;
    private Device[] _cachedOutputDevices = [];
    /// <summary>
    /// MinValue means the cache is expired and forces the next GetOutputDevices call to fetch.
    /// </summary>
    private DateTime _cachedOutputDevicesExpiry = DateTime.MinValue;

    /// <summary>
    /// Returns the authorization code, or null when the user denied access; it can be replaced at
    /// construction, and by default it opens the browser and a local callback server.
    /// </summary>
    internal Func<string, string, CancellationToken, Task<string?>> AuthorizeAsync { private get; init; } = GetAuthorizationCodeAsync;

    public SpotifyServiceStatus Status => _status;
    public string ClientId => _clientId;
    public event EventHandler<bool>? AuthenticationChanged;
    public event EventHandler<CurrentTrackInfo?>? CurrentTrackChanged;
    public bool IsAuthenticated => _spotify is not null;
    public SpotifyClient? ApiClient => _spotify;

    /// <summary>
    /// Forgets both the tokens and the client ID, cancels any login in progress, and leaves the
    /// service NotLinked.
    /// </summary>
    public void ClearTokens()
    {
        lock (_sessionLock)
        {
            secretService.Set(SpotifyTokensSecretName, new SpotifyTokens());
            _clientId = string.Empty;
            _loginCancellation?.Cancel();
            ResetSession(SpotifyServiceStatus.NotLinked);
        }

        // Raised after the lock is released so handlers don't run while holding it.
        AuthenticationChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Callers hold _sessionLock; the old session is invalidated before being dropped, and the
    /// device cache and poll timer are cleared along with it.
    /// </summary>
    private void ResetSession(SpotifyServiceStatus status)
    {
        _session?.Invalidate();
        _session = null;
        _spotify = null;
        _status = status;
        _cachedOutputDevices = [];
        _cachedOutputDevicesExpiry = DateTime.MinValue;
        StopPolling();
    }

    /// <summary>
    /// Ignored when the session has already been replaced; otherwise the client ID is kept so a new
    /// sign-in can reuse it.
    /// </summary>
    private void OnRefreshTokenRejected(SpotifySession session)
    {
        lock (_sessionLock)
        {
            if (!ReferenceEquals(_session, session))
            {
                return;
            }

            secretService.Set(SpotifyTokensSecretName, new SpotifyTokens { ClientId = _clientId });
            ResetSession(SpotifyServiceStatus.NotLinked);
        }

        logger.LogInformation("Spotify requires sign-in because its refresh token was rejected.");
        AuthenticationChanged?.Invoke(this, false);
    }

    /// <summary>
    /// The HTTP status is read only from APIException, and the socket error from the innermost
    /// exception, so a SocketException wrapped in other exceptions is still recognised. The warning
    /// is logged only when the tracker allows it, but a notification is sent on every failure.
    /// </summary>
    private async Task HandleSpotifyExceptionAsync(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
    {
        var httpStatus = (ex as APIException)?.Response?.StatusCode;
        var socketError = (ex.GetBaseException() as SocketException)?.SocketErrorCode;
        if (_failures.TryReport(operation, (ex.GetType(), httpStatus, socketError), out var suppressedCount))
        {
            logger.LogWarning(
                "Spotify request failed during {Operation} ({ExceptionType}, HTTP {StatusCode}, SocketError {SocketErrorCode}). Repeated identical failures suppressed since the previous warning: {SuppressedFailureCount}",
                operation, ex.GetType().Name, httpStatus, socketError, suppressedCount);
        }
        await notificationService.Notify(new SpotifyErrorOccured(ex));
    }

    /// <summary>
    /// CallerMemberName gives the same key the failure handler uses in that method, so a success
    /// only resets the throttling for its own operation.
    /// </summary>
    private void RequestSucceeded([System.Runtime.CompilerServices.CallerMemberName] string operation = "") =>
        _failures.Reset(operation);

    /// <summary>
    /// Returns true at once if already connected, and false if disposed or while a login is
    /// running. Otherwise it loads the stored tokens, checks them with a profile request and
    /// connects; any failure leaves the service NotConnected.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        await _restoreLock.WaitAsync();
        SpotifySession? restoredSession = null;
        var updateSettings = false;
        try
        {
            SpotifyClient client;
            lock (_sessionLock)
            {
                if (_disposed)
                {
                    return false;
                }

                if (_status == SpotifyServiceStatus.Connected)
                {
                    return true;
                }

                if (_loginCancellation is not null)
                {
                    return false;
                }

                _status = SpotifyServiceStatus.NotConnected;
                var tokens = secretService.Get<SpotifyTokens>(SpotifyTokensSecretName);
                // A stored ID that fails validation is discarded and treated as no ID at all.
                _clientId = IsValidClientId(tokens?.ClientId) ? tokens!.ClientId! : string.Empty;
                // Without a valid client ID and a refresh token nothing can be restored, so the
                // account is treated as unlinked.
                if (_clientId.Length == 0 || string.IsNullOrEmpty(tokens?.RefreshToken))
                {
                    ResetSession(SpotifyServiceStatus.NotLinked);
                    updateSettings = true;
                    return false;
                }

                client = CreateSession(tokens!);
                // The new session is remembered so later steps can tell whether a login or
                // ClearTokens replaced it during the await.
                restoredSession = _session;
            }

            // Made outside the lock; a rejected or failing request confirms the tokens are not
            // usable and ends in the catch block.
            await client.UserProfile.Current();

            // Returns false without raising any event when another path replaced the session in
            // the meantime.
            if (!ConnectSession(restoredSession, client))
            {
                return false;
            }

            RequestSucceeded();
            return true;
        }
        catch (Exception ex)
        {
            lock (_sessionLock)
            {
                // Another path now owns the session, so its state is left untouched and no event
                // is raised.
                if (restoredSession is not null && !ReferenceEquals(_session, restoredSession))
                {
                    return false;
                }

                ResetSession(SpotifyServiceStatus.NotConnected);
            }

            updateSettings = true;
            await HandleSpotifyExceptionAsync(ex);
            return false;
        }
        finally
        {
            // The semaphore is released before the event so a handler that restores again doesn't
            // wait on it.
            _restoreLock.Release();
            if (updateSettings)
            {
                AuthenticationChanged?.Invoke(this, false);
            }
        }
    }

    /// <summary>
    /// Callers hold _sessionLock; resetting first stops polling and invalidates the previous
    /// session before the new one takes over.
    /// </summary>
    private SpotifyClient CreateSession(SpotifyTokens tokens)
    {
        ResetSession(SpotifyServiceStatus.NotConnected);
        // The session reports refreshed tokens and rejected refresh tokens back through these two
        // callbacks.
        _session = new SpotifySession(tokens, _oauth, SaveRefreshedTokens, OnRefreshTokenRejected);
        return new SpotifyClient(_clientConfig
            .WithAuthenticator(_session)
            .WithRetryHandler(_session));
    }

    /// <summary>
    /// Connects only when the service isn't disposed and this session is still current, and raises
    /// the event outside the lock.
    /// </summary>
    private bool ConnectSession(SpotifySession? session, SpotifyClient client)
    {
        lock (_sessionLock)
        {
            if (_disposed || !ReferenceEquals(_session, session))
            {
                return false;
            }

            SetConnected(client);
        }

        AuthenticationChanged?.Invoke(this, true);
        return true;
    }

    /// <summary>
    /// Callers hold _sessionLock; polling starts at once, so the first track update follows
    /// immediately.
    /// </summary>
    private void SetConnected(SpotifyClient client)
    {
        _spotify = client;
        _status = SpotifyServiceStatus.Connected;
        StartPolling();
    }

    /// <summary>
    /// Tokens from a superseded session are dropped so they cannot overwrite a newer login's
    /// tokens.
    /// </summary>
    private void SaveRefreshedTokens(SpotifySession session, SpotifyTokens tokens)
    {
        lock (_sessionLock)
        {
            if (ReferenceEquals(_session, session))
            {
                secretService.Set(SpotifyTokensSecretName, tokens);
            }
        }
    }

    /// <summary>
    /// Requires exactly 32 hexadecimal characters in either case; 31 characters, or 32 containing a
    /// 'g', fail.
    /// </summary>
    internal static bool IsValidClientId(string? clientId) =>
        clientId is { Length: 32 } && clientId.All(Uri.IsHexDigit);

    /// <summary>
    /// Three token sources are used: loginCancellation follows the caller and is also what
    /// ClearTokens and Dispose cancel, timeout ends the attempt after three minutes, and attempt
    /// fires on either of them.
    /// </summary>
    public async Task<SpotifyLoginResult> StartLoginAsync(string clientId, CancellationToken cancellationToken)
    {
        clientId = clientId.Trim();
        if (!IsValidClientId(clientId))
        {
            return SpotifyLoginResult.Failed;
        }

        using var loginCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3), _timeProvider);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(loginCancellation.Token, timeout.Token);

        try
        {
            lock (_sessionLock)
            {
                // Returns Cancelled rather than waiting if another login is running.
                if (_disposed || _loginCancellation is not null || cancellationToken.IsCancellationRequested)
                {
                    return SpotifyLoginResult.Cancelled;
                }

                // A different client ID replaces the stored record with one holding only the new
                // ID, dropping tokens issued for the old ID; the same ID keeps them until the
                // login succeeds.
                if (_clientId != clientId)
                {
                    secretService.Set(SpotifyTokensSecretName, new SpotifyTokens { ClientId = clientId });
                }

                _clientId = clientId;
                _loginCancellation = loginCancellation;
                ResetSession(SpotifyServiceStatus.NotLinked);
            }

            // Listeners learn the account is unlinked for the length of the login.
            AuthenticationChanged?.Invoke(this, false);
            // The challenge goes to the browser request, and the verifier goes only to the token
            // exchange.
            var (verifier, challenge) = PKCEUtil.GenerateCodes(64);
            var code = await AuthorizeAsync(clientId, challenge, attempt.Token);
            // Checked again so a code arriving after cancellation or timeout is not used.
            attempt.Token.ThrowIfCancellationRequested();
            if (code is null)
            {
                return SpotifyLoginResult.Denied;
            }

            var tokenResponse = await _oauth.RequestToken(
                new PKCETokenRequest(clientId, code, RedirectUri, verifier),
                attempt.Token);
            // A missing refresh token would leave a link that TryRestoreSessionAsync could never
            // restore later.
            if (string.IsNullOrEmpty(tokenResponse.AccessToken) || string.IsNullOrEmpty(tokenResponse.RefreshToken))
            {
                throw new InvalidOperationException("Spotify did not return a complete account authorization.");
            }

            // A client with a fixed access token is used only to confirm the tokens work; it is
            // not kept.
            var client = new SpotifyClient(_clientConfig.WithToken(tokenResponse.AccessToken));
            await client.UserProfile.Current(attempt.Token);

            var tokens = new SpotifyTokens
            {
                ClientId = clientId,
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn)
            };

            lock (_sessionLock)
            {
                // Checked inside the lock so a ClearTokens or Dispose that ran after verification
                // wins and nothing is saved.
                attempt.Token.ThrowIfCancellationRequested();
                secretService.Set(SpotifyTokensSecretName, tokens);
                // The connected client is built from a fresh session around the saved tokens, not
                // from the client used for verification.
                var connectedClient = CreateSession(tokens);
                SetConnected(connectedClient);
            }

            AuthenticationChanged?.Invoke(this, true);
            RequestSucceeded();
            return SpotifyLoginResult.Connected;
        }
        catch (OperationCanceledException) when (attempt.IsCancellationRequested)
        {
            return loginCancellation.IsCancellationRequested ? SpotifyLoginResult.Cancelled : SpotifyLoginResult.Failed;
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
            return SpotifyLoginResult.Failed;
        }
        finally
        {
            // Cleared only if it is still this call's source, so a later login's source is never
            // cleared by mistake.
            lock (_sessionLock)
            {
                if (ReferenceEquals(_loginCancellation, loginCancellation))
                {
                    _loginCancellation = null;
                }
            }
        }
    }

    /// <summary>
    /// The random state, 32 bytes written as 64 hex characters, must match on the callback, so
    /// callbacks from other requests are ignored. RunContinuationsAsynchronously keeps the awaiting
    /// code from running inside the server's event handler.
    /// </summary>
    private static async Task<string?> GetAuthorizationCodeAsync(string clientId, string challenge, CancellationToken cancellationToken)
    {
        using var server = new EmbedIOAuthServer(RedirectUri, RedirectUri.Port);
        var callback = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        server.AuthorizationCodeReceived += (_, response) =>
        {
            if (response.State == state && !string.IsNullOrWhiteSpace(response.Code))
            {
                // TrySetResult makes the first matching callback win; later callbacks change
                // nothing.
                callback.TrySetResult(response.Code);
            }

            return Task.CompletedTask;
        };
        server.ErrorReceived += (_, _, responseState) =>
        {
            if (responseState == state)
            {
                // An error callback with matching state yields null, which the caller reports as
                // Denied.
                callback.TrySetResult(null);
            }

            return Task.CompletedTask;
        };

        // The scopes cover the library save and check calls, the playback reads and changes, and
        // the playlist lookups used below.
        var request = new LoginRequest(RedirectUri, clientId, LoginRequest.ResponseType.Code)
        {
            State = state,
            CodeChallenge = challenge,
            CodeChallengeMethod = "S256",
            Scope =
            [
                Scopes.UserLibraryModify,
                Scopes.UserLibraryRead,
                Scopes.UserReadCurrentlyPlaying,
                Scopes.UserReadPlaybackState,
                Scopes.UserModifyPlaybackState,
                Scopes.PlaylistReadPrivate,
                Scopes.PlaylistReadCollaborative
            ]
        };
        try
        {
            // The listener starts before the browser opens so the redirect has somewhere to land.
            await server.Start();
            cancellationToken.ThrowIfCancellationRequested();
            var startInfo = new ProcessStartInfo(request.ToUri().ToString())
            {
                UseShellExecute = true
            };
            // The URL opens through the shell's default handler; the process handle is released at
            // once and never waited on.
            using var process = Process.Start(startInfo);
            return await callback.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // Stopping in finally frees the callback port even after a cancel or timeout.
            await server.Stop();
        }
    }

    private void StopPolling()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
    }

    public async Task<(bool Success, string Message)> ToggleLikeCurrentSongAsync()
    {
        // The client is copied to a local so a concurrent reset cannot null it partway through the
        // method.
        var client = _spotify;
        if (client is null) return (false, "Not authenticated");
        try
        {
            var playbackContext = await client.Player.GetCurrentlyPlaying(new PlayerCurrentlyPlayingRequest(PlayerCurrentlyPlayingRequest.AdditionalTypes.All));
            // Episodes, which aren't FullTrack, and items without a track URI are reported as
            // nothing playing.
            if (playbackContext?.Item is not FullTrack track || !CanSave(track))
            {
                RequestSucceeded();
                return (false, "No track currently playing");
            }

            // The saved state is checked first and then flipped: a saved track is removed, and an
            // unsaved one is saved.
            if (await IsTrackSavedAsync(client, track))
            {
                await client.Library.RemoveItems(new LibraryRemoveItemsRequest([track.Uri]));
                RequestSucceeded();
                return (true, $"Unliked: {track.Name} - {string.Join(", ", track.Artists.Select(a => a.Name))}");
            }

            await client.Library.SaveItems(new LibrarySaveItemsRequest([track.Uri]));
            RequestSucceeded();
            return (true, $"Liked: {track.Name} - {string.Join(", ", track.Artists.Select(a => a.Name))}");
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
            return (false, "Couldn't update Liked Songs in Spotify.");
        }
    }

    public async Task<CurrentTrackInfo?> GetCurrentTrackAsync()
    {
        var client = _spotify;
        if (client is null) return null;

        try
        {
            // AdditionalTypes.All asks for episodes too, but only FullTrack items produce a
            // result.
            var playbackContext = await client.Player.GetCurrentlyPlaying(new PlayerCurrentlyPlayingRequest(PlayerCurrentlyPlayingRequest.AdditionalTypes.All));

            if (playbackContext?.Item is not FullTrack track)
            {
                RequestSucceeded();
                return null;
            }
            // The library check is skipped, and isSaved is false, when the track cannot be saved.
            var isSaved = CanSave(track) && await IsTrackSavedAsync(client, track);
            var artistNames = string.Join(", ", track.Artists.Select(a => a.Name));
            RequestSucceeded();
            return new CurrentTrackInfo(track.Name, artistNames, isSaved, playbackContext.IsPlaying)
            {
                AlbumArtUrl = track.Album.Images.FirstOrDefault()?.Url,
                Source = "Spotify",
                SourceTransport = AudioSourceTransport.Network
            };
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
            return null;
        }
    }

    /// <summary>
    /// True only for URIs with the track prefix; a null URI gives false.
    /// </summary>
    private static bool CanSave(FullTrack track) => track.Uri?.StartsWith("spotify:track:", StringComparison.Ordinal) == true;

    private static async Task<bool> IsTrackSavedAsync(SpotifyClient client, FullTrack track)
    {
        // One result is returned per URI sent; an empty response counts as not saved.
        var savedTracks = await client.Library.CheckItems(new LibraryCheckItemsRequest([track.Uri]));

        return savedTracks.FirstOrDefault();
    }

    /// <summary>
    /// Null stands for not authenticated, for no active playback and for a failed request alike.
    /// </summary>
    public async Task<bool?> IsPlaying()
    {
        if (_spotify is null) return null;

        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            RequestSucceeded();
            return playback?.IsPlaying;
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
            return null;
        }
    }

    public async Task Play()
    {
        if (_spotify is not null)
        {
            try
            {
                var playback = await _spotify.Player.GetCurrentPlayback();
                // Resumes only when there is playback and it is paused, so with no active device
                // nothing happens.
                if (playback is not null && !playback.IsPlaying)
                {
                    await _spotify.Player.ResumePlayback();
                }
                RequestSucceeded();
            }
            catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
    }

    public async Task Pause()
    {
        if (_spotify is not null)
        {
            try
            {
                var playback = await _spotify.Player.GetCurrentPlayback();
                if (playback is not null && playback.IsPlaying)
                {
                    await _spotify.Player.PausePlayback();
                }
                RequestSucceeded();
            }
            catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
    }

    /// <summary>
    /// The service has no separate stop, so stopping pauses.
    /// </summary>
    public Task Stop() => Pause();

    public async Task NextTrack()
    {
        if (_spotify is not null)
        {
            try { await _spotify.Player.SkipNext(); RequestSucceeded(); } catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
    }

    public async Task PreviousTrack()
    {
        if (_spotify is not null)
        {
            try { await _spotify.Player.SkipPrevious(); RequestSucceeded(); } catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
    }

    public async Task SeekTo(int positionInSeconds)
    {
        if (_spotify is not null)
        {
            try
            {
                // Seconds are turned into milliseconds, so 90 becomes 90000.
                await _spotify.Player.SeekTo(new PlayerSeekToRequest(positionInSeconds * 1000));
                RequestSucceeded();
            }
            catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
    }

    public async Task<int?> GetPosition()
    {
        if (_spotify is not null)
        {
            try
            {
                var playback = await _spotify.Player.GetCurrentPlayback();
                RequestSucceeded();
                // Integer division truncates, so 90999 ms gives 90; no active playback gives null.
                return playback?.ProgressMs / 1000;
            }
            catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
        return null;
    }

    /// <summary>
    /// Results are cached for two seconds. A failed fetch returns an empty array and leaves the
    /// cache expired, so the next call fetches again.
    /// </summary>
    public async Task<Device[]> GetOutputDevices()
    {
        if (DateTime.UtcNow < _cachedOutputDevicesExpiry)
        {
            return _cachedOutputDevices;
        }

        if (_spotify is not null)
        {
            try
            {
                var response = await _spotify.Player.GetAvailableDevices();
                _cachedOutputDevices = [.. response.Devices];
                _cachedOutputDevicesExpiry = DateTime.UtcNow.AddSeconds(2);
                RequestSucceeded();
                return _cachedOutputDevices;
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
            }
        }

        return [];
    }

    public async Task SetOutputDevice(string deviceId)
    {
        if (_spotify is not null)
        {
            // Play = true also starts playback on the target device.
            var request = new PlayerTransferPlaybackRequest([deviceId]) { Play = true };
            try
            {
                await _spotify.Player.TransferPlayback(request);
                RequestSucceeded();
            }
            catch (Exception ex) { await HandleSpotifyExceptionAsync(ex); }
        }
    }

    /// <summary>
    /// The queue and the current playback are fetched one after the other; a null queue gives null
    /// even when playback exists.
    /// </summary>
    public async Task<QueueState?> GetQueueStateAsync()
    {
        if (_spotify is null) return null;

        try
        {
            var queue = await _spotify.Player.GetQueue();
            var playback = await _spotify.Player.GetCurrentPlayback();
            if (queue is null)
            {
                RequestSucceeded();
                return null;
            }

            var sourceName = await ResolveCurrentSourceNameAsync(playback);
            // Only FullTrack items are kept and numbered, while TotalCount counts every queued
            // item; a track, an episode and another track give positions 1 and 2 with TotalCount
            // 3.
            var queueTracks = queue.Queue?.OfType<FullTrack>() ?? [];
            var tracks = queueTracks.Select((t, i) => new QueueTrackInfo
            {
                Position = i + 1,
                Title = t.Name ?? string.Empty,
                Artist = string.Join(", ", t.Artists?.Select(a => a.Name) ?? []),
                Duration = TimeSpan.FromMilliseconds(t.DurationMs),
                AlbumArtUrl = t.Album?.Images?.FirstOrDefault()?.Url,
                SourceName = sourceName,
                QueueId = t.Uri
            }).ToArray();

            var totalCount = queue.Queue?.Count ?? 0;
            var isShuffleEnabled = playback?.ShuffleState ?? false;
            // Unknown or missing repeat states map to Off.
            var repeatMode = playback?.RepeatState switch
            {
                "track" => QueueRepeatMode.One,
                "context" => QueueRepeatMode.All,
                _ => QueueRepeatMode.Off
            };

            RequestSucceeded();
            return new QueueState
            {
                Tracks = tracks,
                TotalCount = totalCount,
                IsShuffleEnabled = isShuffleEnabled,
                RepeatMode = repeatMode
            };
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
            return null;
        }
    }

    /// <summary>
    /// The ID is the last colon-separated segment of the context URI, so "spotify:album:abc" gives
    /// "abc". Lookup errors fall back to a generic label and are neither logged nor counted.
    /// </summary>
    private async Task<string?> ResolveCurrentSourceNameAsync(CurrentlyPlayingContext? playback)
    {
        if (_spotify is null || playback?.Context is null) return null;

        var contextType = playback.Context.Type;
        var contextUri = playback.Context.Uri;

        if (string.IsNullOrEmpty(contextUri))
        {
            return FormatContextTypeFallback(contextType);
        }

        var segments = contextUri.Split(':');
        if (segments.Length < 3)
        {
            return FormatContextTypeFallback(contextType);
        }

        var id = segments[^1];

        try
        {
            return contextType switch
            {
                "playlist" => await ResolvePlaylistNameAsync(id),
                "album" => (await _spotify.Albums.Get(id))?.Name,
                "artist" => (await _spotify.Artists.Get(id))?.Name,
                _ => FormatContextTypeFallback(contextType)
            };
        }
        catch
        {
            return FormatContextTypeFallback(contextType);
        }
    }

    /// <summary>
    /// When the lookup fails it tries the prefix table, then the generic playlist label.
    /// </summary>
    private async Task<string?> ResolvePlaylistNameAsync(string playlistId)
    {
        try
        {
            var playlist = await _spotify!.Playlists.Get(playlistId);
            return playlist?.Name;
        }
        catch
        {
            return TryResolveSpotifyPlaylistByIdPattern(playlistId)
                ?? FormatContextTypeFallback("playlist");
        }
    }

    /// <summary>
    /// The first matching prefix wins, so the broad "37i9dQZ" check must stay after the longer
    /// prefixes.
    /// </summary>
    private static string? TryResolveSpotifyPlaylistByIdPattern(string playlistId)
    {
        if (playlistId.StartsWith("37i9dQZEVXc", StringComparison.Ordinal)) return "Discover Weekly";
        if (playlistId.StartsWith("37i9dQZEVXb", StringComparison.Ordinal)) return "Release Radar";
        if (playlistId.StartsWith("37i9dQZF1E3", StringComparison.Ordinal)) return "Daily Mix";
        if (playlistId.StartsWith("37i9dQZF1Ep", StringComparison.Ordinal)) return "On Repeat";
        if (playlistId.StartsWith("37i9dQZF1EI", StringComparison.Ordinal)) return "Spotify Mix";
        if (playlistId.StartsWith("37i9dQZF1DX", StringComparison.Ordinal)
            || playlistId.StartsWith("37i9dQZF1DW", StringComparison.Ordinal))
            return "Spotify Playlist";
        if (playlistId.StartsWith("37i9dQZF1EY", StringComparison.Ordinal)) return "Spotify DJ";
        if (playlistId.StartsWith("37i9dQZ", StringComparison.Ordinal)) return "Spotify Playlist";
        return null;
    }

    /// <summary>
    /// Unknown context types give null, so no source name is shown.
    /// </summary>
    private static string? FormatContextTypeFallback(string? contextType) => contextType switch
    {
        "playlist" => "A playlist",
        "album" => "An album",
        "artist" => "An artist",
        "show" => "A podcast",
        _ => null
    };

    public async Task ToggleShuffleAsync()
    {
        if (_spotify is null) return;
        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            if (playback is null)
            {
                RequestSucceeded();
                return;
            }
            // The new state is the inverse of the state just read; no playback is a no-op that
            // still counts as success.
            var shuffleState = !playback.ShuffleState;
            await _spotify.Player.SetShuffle(new PlayerShuffleRequest(shuffleState));
            RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    public async Task CycleRepeatModeAsync()
    {
        if (_spotify is null) return;
        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            if (playback is null)
            {
                RequestSucceeded();
                return;
            }
            var currentRepeat = playback.RepeatState;
            // Cycles off, then context, then track, then back to off; any unknown state goes to
            // off.
            var newRepeat = currentRepeat switch
            {
                "off" => PlayerSetRepeatRequest.State.Context,
                "context" => PlayerSetRepeatRequest.State.Track,
                "track" => PlayerSetRepeatRequest.State.Off,
                _ => PlayerSetRepeatRequest.State.Off
            };
            await _spotify.Player.SetRepeat(new PlayerSetRepeatRequest(newRepeat));
            RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    public async Task SkipToTrackInQueueAsync(string trackUri)
    {
        if (_spotify is null) return;

        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            // With a context, playback restarts in that context at the given track; without one,
            // only that single URI is played.
            if (playback?.Context?.Uri is { } contextUri)
            {
                await _spotify.Player.ResumePlayback(new PlayerResumePlaybackRequest
                {
                    ContextUri = contextUri,
                    OffsetParam = new PlayerResumePlaybackRequest.Offset { Uri = trackUri }
                });
            }
            else
            {
                await _spotify.Player.ResumePlayback(new PlayerResumePlaybackRequest
                {
                    Uris = [trackUri]
                });
            }
            RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Any existing timer is disposed first. A due time of zero fires at once, then every three
    /// seconds on _timeProvider.
    /// </summary>
    private void StartPolling()
    {
        StopPolling();
        _pollTimer = _timeProvider.CreateTimer(async _ => await PollCurrentTrack(), null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }

    internal async Task PollCurrentTrack()
    {
        // A tick that arrives while the previous poll is still awaiting is skipped rather than
        // queued.
        if (Interlocked.Exchange(ref _pollInProgress, 1) != 0)
        {
            return;
        }

        try
        {
            var currentTrack = await GetCurrentTrackAsync();
            // Raised on every completed poll, even when nothing changed and the track is null.
            CurrentTrackChanged?.Invoke(this, currentTrack);
        }
        finally
        {
            Volatile.Write(ref _pollInProgress, 0);
        }
    }

    /// <summary>
    /// After this, restore, login and connect all return early; any running login is cancelled and
    /// polling stops, but no AuthenticationChanged event is raised.
    /// </summary>
    public void Dispose()
    {
        lock (_sessionLock)
        {
            _disposed = true;
            _loginCancellation?.Cancel();
            ResetSession(SpotifyServiceStatus.NotConnected);
        }
    }
}
