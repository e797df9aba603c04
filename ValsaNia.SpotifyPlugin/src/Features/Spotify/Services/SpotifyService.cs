/*
 * Connects the plugin to a Spotify account and exposes playback, library, device and queue
 * operations through the Spotify Web API. Sign-in opens a browser login and receives the
 * authorization code on a local callback server. The exchanged tokens are stored as a secret and
 * wrapped in a session that serves as the client's authenticator and retry handler, and
 * TryRestoreSessionAsync rebuilds that session from the stored tokens. One lock guards the
 * session, client, status and login counter, so late callbacks from a replaced session or an
 * outdated login attempt are dropped by reference or version checks. While connected, a timer
 * polls the current track every three seconds, and each API call reports success or failure to a
 * per-operation tracker that throttles repeated warnings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ValsaNia.Contracts.Features.AudioComponents.Services;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Diagnostics;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using Microsoft.Extensions.Logging;
using SpotifyAPI.Web;
using SpotifyAPI.Web.Auth;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

/// <summary>
/// Disposing marks the service disposed and clears the session, so restores and sign-in callbacks
/// still in flight cannot reconnect it.
/// </summary>
internal class SpotifyService : ISpotifyService, IDisposable
{
    private const string ClientId = "YOUR_SPOTIFY_CLIENT_ID";
    private const string ClientSecret = "YOUR_SPOTIFY_CLIENT_SECRET";
    /// <summary>
    /// Sign-out clears this secret by writing an empty string, and a restore treats a missing entry
    /// or one without a refresh token as not linked.
    /// </summary>
    private const string SpotifyTokensSecretName = "SpotifyTokens";

    /// <summary>
    /// The callback server listens on this URI, and the code exchange sends the same redirect URI
    /// as the login request, as the OAuth authorization code flow expects.
    /// </summary>
    private static readonly Uri RedirectUri = new("http://127.0.0.1:5000/callback");
    private readonly ISecretService _secretService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<SpotifyService> _logger;
    /// <summary>
    /// The key combines exception type, HTTP status and socket error, so within one operation a 429
    /// and a 500 response are tracked as different failures.
    /// </summary>
    private readonly RepeatedFailureTracker<(Type ExceptionType, HttpStatusCode? StatusCode, SocketError? SocketErrorCode)> _failures;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes TryRestoreSessionAsync; it is a semaphore rather than a lock statement because
    /// the restore awaits a network call while holding it.
    /// </summary>
    private readonly SemaphoreSlim _restoreLock = new(1, 1);
    /// <summary>
    /// Guards _session, _spotify, _status, _loginVersion, _disposed, the device cache and the poll
    /// timer; events are always raised after leaving it.
    /// </summary>
    private readonly object _sessionLock = new();
    private readonly SpotifyClientConfig _clientConfig;
    private readonly OAuthClient _oauth;
    private SpotifySession? _session;
    /// <summary>
    /// Incremented by each StartLoginAsync, ClearTokens and Dispose; an authorization callback that
    /// captured an older value is ignored.
    /// </summary>
    private int _loginVersion;
    /// <summary>
    /// Holds 0 or 1 and is set with Interlocked so a timer tick that overlaps a running poll skips
    /// instead of running concurrently.
    /// </summary>
    private int _pollInProgress;
    private bool _disposed;
    private ITimer? _pollTimer;
    private EmbedIOAuthServer? _server;
    private SpotifyClient? _spotify;
    private SpotifyServiceStatus _status;
    /// <summary>
    /// Devices from the last successful query, reused until _cachedOutputDevicesExpiry, which is
    /// two seconds after that query.
    /// </summary>
    private Device[] _cachedOutputDevices = Array.Empty<Device>();
    private DateTime _cachedOutputDevicesExpiry;
    public SpotifyService(
        ISecretService secretService,
        INotificationService notificationService,
        ILogger<SpotifyService> logger,
        SpotifyHttpClient httpClient,
        TimeProvider? timeProvider = null)
    {
        _secretService = secretService;
        _notificationService = notificationService;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _failures = new RepeatedFailureTracker<(Type, HttpStatusCode?, SocketError?)>(_timeProvider);
        // The shared config has no retry handler, so the OAuthClient built from it has none; each
        // session client later installs its session as the retry handler.
        _clientConfig = SpotifyClientConfig.CreateDefault()
            .WithHTTPClient(httpClient)
            .WithRetryHandler(null);
        _oauth = new OAuthClient(_clientConfig);
    }
    public SpotifyServiceStatus Status => _status;
    public event EventHandler<bool>? AuthenticationChanged;
    public event EventHandler<CurrentTrackInfo?>? CurrentTrackChanged;
    /// <summary>
    /// True only after ConnectSession has published a client, not while a restore is still
    /// verifying tokens.
    /// </summary>
    public bool IsAuthenticated => _spotify != null;

    public SpotifyClient? ApiClient => _spotify;

    /// <summary>
    /// Erases the stored tokens and raises the login counter, so a browser sign-in still pending
    /// cannot reconnect afterwards.
    /// </summary>
    public void ClearTokens()
    {
        lock (_sessionLock)
        {
            _secretService.Set(SpotifyTokensSecretName, string.Empty);
            _loginVersion++;
            ResetSession(SpotifyServiceStatus.NotLinked);
        }
        AuthenticationChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Every caller holds _sessionLock. Invalidates and drops the current session and client,
    /// empties the device cache and its expiry so the next device query goes to the API, and stops
    /// polling.
    /// </summary>
    private void ResetSession(SpotifyServiceStatus status)
    {
        _session?.Invalidate();
        _session = null;
        _spotify = null;
        _status = status;
        _cachedOutputDevices = [];
        _cachedOutputDevicesExpiry = default;
        StopPolling();
    }

    /// <summary>
    /// Passed to each session as its rejected-refresh callback; the reference check ignores
    /// sessions that have already been replaced, so they cannot sign out a newer one.
    /// </summary>
    private void OnRefreshTokenRejected(SpotifySession session)
    {
        lock (_sessionLock)
        {
            if (!ReferenceEquals(_session, session)) return;

            _secretService.Set(SpotifyTokensSecretName, string.Empty);
            ResetSession(SpotifyServiceStatus.NotLinked);
        }
        _logger.LogInformation("Spotify requires sign-in because its refresh token was rejected.");
        AuthenticationChanged?.Invoke(this, false);
    }

    /// <summary>
    /// The operation name defaults to the calling member, so failures are tracked per public
    /// method. A warning is written only when the tracker reports it, with the count of identical
    /// failures suppressed since the last one, but a notification is sent for every failure.
    /// </summary>
    private async Task HandleSpotifyExceptionAsync(
        Exception ex,
        [CallerMemberName] string operation = "")
    {
        HttpStatusCode? statusCode = (ex as APIException)?.Response?.StatusCode;
        // GetBaseException reaches the innermost exception, so a socket error wrapped inside an
        // HTTP exception still supplies its error code.
        SocketError? socketErrorCode = (ex.GetBaseException() as SocketException)?.SocketErrorCode;
        if (_failures.TryReport(operation, (ex.GetType(), statusCode, socketErrorCode), out int suppressed))
        {
            _logger.LogWarning(
                "Spotify request failed during {Operation} ({ExceptionType}, HTTP {StatusCode}, SocketError {SocketErrorCode}). Repeated identical failures suppressed since the previous warning: {SuppressedFailureCount}",
                operation,
                ex.GetType().Name,
                statusCode,
                socketErrorCode,
                suppressed);
        }

        await _notificationService.Notify(new SpotifyErrorOccured(ex));
    }

    /// <summary>
    /// Clears the tracker's state for the calling operation after any request that completed
    /// without throwing.
    /// </summary>
    private void RequestSucceeded([CallerMemberName] string operation = "")
    {
        _failures.Reset(operation);
    }

    /// <summary>
    /// Returns true at once when already connected. Otherwise it reads the stored tokens, builds a
    /// session under the lock, verifies it with a profile request outside the lock, and connects
    /// only if nothing replaced that session during the await.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        await _restoreLock.WaitAsync();
        SpotifySession? session = null;
        try
        {
            SpotifyClient client;
            lock (_sessionLock)
            {
                if (_disposed) return false;
                if (_status == SpotifyServiceStatus.Connected) return true;

                _status = SpotifyServiceStatus.NotConnected;
                var tokens = _secretService.Get<SpotifyTokens>(SpotifyTokensSecretName);
                if (tokens == null || string.IsNullOrEmpty(tokens.RefreshToken))
                {
                    ResetSession(SpotifyServiceStatus.NotLinked);
                    return false;
                }

                client = CreateSession(tokens);
                session = _session;
            }

            // This profile request serves as the token check; if it throws, the catch resets to
            // NotConnected.
            await client.UserProfile.Current();
            // False when a sign-in, ClearTokens or Dispose replaced the session during the profile
            // request.
            if (!ConnectSession(session!, client)) return false;

            RequestSucceeded();
            return true;
        }
        catch (Exception ex)
        {
            lock (_sessionLock)
            {
                // A newer session from another path is left untouched; a null session means the
                // failure happened before one was created, so the state is reset anyway.
                if (session != null && !ReferenceEquals(_session, session)) return false;
                ResetSession(SpotifyServiceStatus.NotConnected);
            }
            AuthenticationChanged?.Invoke(this, false);
            await HandleSpotifyExceptionAsync(ex);
            return false;
        }
        finally
        {
            _restoreLock.Release();
        }
    }

    /// <summary>
    /// Called with _sessionLock held. Replaces any current session with one that receives the
    /// callbacks for saving refreshed tokens and for a rejected refresh token, and returns a client
    /// using that session as authenticator and retry handler; status stays NotConnected until
    /// ConnectSession.
    /// </summary>
    private SpotifyClient CreateSession(SpotifyTokens tokens)
    {
        ResetSession(SpotifyServiceStatus.NotConnected);
        _session = new SpotifySession(
            tokens,
            _oauth,
            ClientId,
            ClientSecret,
            SaveRefreshedTokens,
            OnRefreshTokenRejected);

        return new SpotifyClient(_clientConfig
            .WithAuthenticator(_session)
            .WithRetryHandler(_session));
    }

    /// <summary>
    /// Publishes the client and starts polling only if the service is not disposed and the session
    /// is still current, then raises AuthenticationChanged(true) outside the lock.
    /// </summary>
    private bool ConnectSession(SpotifySession session, SpotifyClient client)
    {
        lock (_sessionLock)
        {
            if (_disposed || !ReferenceEquals(_session, session)) return false;
            _spotify = client;
            _status = SpotifyServiceStatus.Connected;
            StartPolling();
        }
        AuthenticationChanged?.Invoke(this, true);
        return true;
    }

    /// <summary>
    /// Only the current session may persist tokens, so a replaced session cannot overwrite the
    /// tokens of its successor.
    /// </summary>
    private void SaveRefreshedTokens(SpotifySession session, SpotifyTokens tokens)
    {
        lock (_sessionLock)
        {
            if (ReferenceEquals(_session, session))
                _secretService.Set(SpotifyTokensSecretName, tokens);
        }
    }

    public async Task StartLoginAsync()
    {
        int loginVersion;
        // The number taken here is captured by this attempt's callback and compared again before
        // the tokens are used.
        lock (_sessionLock) loginVersion = ++_loginVersion;

        // A previous callback server is stopped and disposed first; its errors are ignored because
        // it is discarded either way.
        if (_server != null)
        {
            try { await _server.Stop(); _server.Dispose(); } catch { }
            _server = null;
        }

        _server = new EmbedIOAuthServer(RedirectUri, 5000);
        await _server.Start();
        
        // If a later login, ClearTokens or Dispose has raised the counter, the callback of this
        // attempt drops its tokens.
        _server.AuthorizationCodeReceived += (sender, response) => OnAuthorizationCodeReceived(sender, response, loginVersion);
        _server.ErrorReceived += OnErrorReceived;

        // Library scopes serve the like toggle, playback scopes the player controls, and playlist
        // scopes the lookup of playlist names for the queue source.
        var request = new LoginRequest(RedirectUri, ClientId, SpotifyAPI.Web.LoginRequest.ResponseType.Code)
        {
            Scope = new[] {
                Scopes.UserLibraryModify,
                Scopes.UserLibraryRead,
                Scopes.UserReadCurrentlyPlaying,
                Scopes.UserReadPlaybackState,
                Scopes.UserModifyPlaybackState,
                Scopes.AppRemoteControl,
                Scopes.PlaylistReadPrivate,
                Scopes.PlaylistReadCollaborative
            }
        };
        
        // UseShellExecute is required so the login URL opens in the default browser instead of
        // being started as an executable.
        Process.Start(new ProcessStartInfo(request.ToUri().ToString()) { UseShellExecute = true });
    }
    
    /// <summary>
    /// Every caller holds _sessionLock.
    /// </summary>
    private void StopPolling()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
    }

    /// <summary>
    /// Reads the current item, checks whether it is saved, then removes or saves it and returns a
    /// message naming the track and its artists. AdditionalTypes.All also returns episodes, which
    /// fail the FullTrack test and are reported as nothing playing.
    /// </summary>
    public async Task<(bool success, string message)> ToggleLikeCurrentSongAsync()
    {
        if (_spotify == null) return (false, "Not authenticated");
        try
        {
            var playing = await _spotify.Player.GetCurrentlyPlaying(
                new PlayerCurrentlyPlayingRequest(PlayerCurrentlyPlayingRequest.AdditionalTypes.All));
            
            if (playing?.Item is not FullTrack track) 
            {
                RequestSucceeded();
                return (false, "No track currently playing");
            }

            var check = await _spotify.Library.CheckTracks(
                new LibraryCheckTracksRequest(new List<string> { track.Id }));

            // CheckTracks answers one flag per requested id; with one id, Any means this track is
            // already saved.
            if (check.Any(x => x))
            {
                await _spotify.Library.RemoveTracks(
                    new LibraryRemoveTracksRequest(new List<string> { track.Id }));
                RequestSucceeded();
                return (true, $"Unliked: {track.Name} - {string.Join(", ", track.Artists.Select(a => a.Name))}");
            }
            else
            {
                await _spotify.Library.SaveTracks(new LibrarySaveTracksRequest(new List<string> { track.Id }));
                RequestSucceeded();
                return (true, $"Liked: {track.Name} - {string.Join(", ", track.Artists.Select(a => a.Name))}");
            }
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
            return (false, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null when not authenticated, when nothing or a non-track item is playing, and on
    /// failure, so callers cannot tell these cases apart. The liked flag is false if the check
    /// result is empty, and the first album image gives the art URL.
    /// </summary>
    public async Task<CurrentTrackInfo?> GetCurrentTrackAsync()
    {
        if (_spotify == null) return null;
        try
        {
            var playing = await _spotify.Player.GetCurrentlyPlaying(
                new PlayerCurrentlyPlayingRequest(PlayerCurrentlyPlayingRequest.AdditionalTypes.All));
            if (playing?.Item is not FullTrack track)
            {
                RequestSucceeded();
                return null;
            }

            var check = await _spotify.Library.CheckTracks(
                new LibraryCheckTracksRequest(new List<string> { track.Id }));
            bool isLiked = check.FirstOrDefault();

            var artistNames = string.Join(", ", track.Artists.Select(a => a.Name));
            RequestSucceeded();
            return new CurrentTrackInfo(track.Name, artistNames, isLiked, playing.IsPlaying)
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
    /// Null covers three cases: not authenticated, no active playback, and a failed request.
    /// </summary>
    public async Task<bool?> IsPlaying()
    {
        if (_spotify == null) return null;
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

    /// <summary>
    /// Resume is sent only when playback exists and is paused; with no active playback no request
    /// is made.
    /// </summary>
    public async Task Play()
    {
        if (_spotify != null)
        {
            try
            {
                var playback = await _spotify.Player.GetCurrentPlayback();
                if (playback is { IsPlaying: false })
                    await _spotify.Player.ResumePlayback();
                RequestSucceeded();
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
            }
        }
    }

    /// <summary>
    /// Mirrors Play: pause is sent only while something is playing.
    /// </summary>
    public async Task Pause()
    {
        if (_spotify != null)
        {
            try
            {
                var playback = await _spotify.Player.GetCurrentPlayback();
                if (playback is { IsPlaying: true })
                    await _spotify.Player.PausePlayback();
                RequestSucceeded();
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
            }
        }
    }

    /// <summary>
    /// Stop is mapped to pause.
    /// </summary>
    public Task Stop() => Pause();

    public async Task NextTrack()
    {
        if (_spotify != null)
        {
            try
            {
                await _spotify.Player.SkipNext();
                RequestSucceeded();
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
            }
        }
    }

    public async Task PreviousTrack()
    {
        if (_spotify != null)
        {
            try
            {
                await _spotify.Player.SkipPrevious();
                RequestSucceeded();
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
            }
        }
    }
    
    /// <summary>
    /// The multiplication uses long to convert seconds to milliseconds, so 90 becomes 90000 and
    /// large inputs do not overflow int.
    /// </summary>
    public async Task SeekTo(int positionInSeconds)
    {
        if (_spotify != null)
        {
            try
            {
                await _spotify.Player.SeekTo(new PlayerSeekToRequest(positionInSeconds * 1000L));
                RequestSucceeded();
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
            }
        }
    }

    public async Task<int?> GetPosition()
    {
        if (_spotify != null)
        {
            try
            {
                var playback = await _spotify.Player.GetCurrentPlayback();
                RequestSucceeded();
                // Integer division truncates, so 125900 ms becomes 125 seconds.
                return playback == null ? null : playback.ProgressMs / 1000;
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// The cache is checked before authentication; after sign-out ResetSession has cleared it, so
    /// this falls through and returns an empty array. A failed query returns empty but keeps the
    /// previous cache contents.
    /// </summary>
    public async Task<Device[]> GetOutputDevices()
    {
        // The expiry starts at its default, so the first call always queries the API.
        if (DateTime.UtcNow < _cachedOutputDevicesExpiry)
            return _cachedOutputDevices;

        if (_spotify != null)
        {
            try
            {
                DeviceResponse devices = await _spotify.Player.GetAvailableDevices();
                _cachedOutputDevices = devices.Devices.ToArray();
                _cachedOutputDevicesExpiry = DateTime.UtcNow.AddSeconds(2);
                RequestSucceeded();
                return _cachedOutputDevices;
            }
            catch (Exception ex)
            {
                await HandleSpotifyExceptionAsync(ex);
                return [];
            }
        }
        return [];
    }

    public async Task SetOutputDevice(string deviceId)
    {
        if (_spotify == null)
            return;

        // Play is set so playback starts on the target device right after the transfer.
        var request = new PlayerTransferPlaybackRequest([deviceId])
        {
            Play = true
        };

        try
        {
            await _spotify.Player.TransferPlayback(request);
            RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Makes two requests, queue then playback; a null queue yields null. Only FullTrack items
    /// become entries, numbered from 1 after filtering, while TotalCount counts all queue items:
    /// for [track A, episode, track B], A gets position 1, B gets 2, and TotalCount is 3.
    /// </summary>
    public async Task<QueueState?> GetQueueStateAsync()
    {
        if (_spotify == null) return null;
        try
        {
            var queue = await _spotify.Player.GetQueue();
            var playback = await _spotify.Player.GetCurrentPlayback();

            if (queue == null)
            {
                RequestSucceeded();
                return null;
            }

            // Every entry shares this one source name, taken from the current playback context.
            var sourceName = await ResolveCurrentSourceNameAsync(playback);

            var tracks = queue.Queue?
                .OfType<FullTrack>()
                .Select((t, i) => new QueueTrackInfo
                {
                    Position = i + 1,
                    Title = t.Name ?? string.Empty,
                    Artist = string.Join(", ", t.Artists?.Select(a => a.Name) ?? []),
                    Duration = TimeSpan.FromMilliseconds(t.DurationMs),
                    AlbumArtUrl = t.Album?.Images?.FirstOrDefault()?.Url,
                    SourceName = sourceName,
                    QueueId = t.Uri
                })
                .ToArray() ?? [];

            var totalCount = queue.Queue?.Count ?? 0;
            var isShuffleEnabled = playback?.ShuffleState ?? false;
            // "track" maps to RepeatTrack, "context" to RepeatPlaylist, and every other value,
            // including a missing playback, to Off.
            var repeatMode = playback?.RepeatState switch
            {
                "track" => QueueRepeatMode.RepeatTrack,
                "context" => QueueRepeatMode.RepeatPlaylist,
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
    /// Looks up the display name of the album, artist or playlist currently playing. It falls back
    /// to a generic label such as "An album" when the URI is missing or malformed or the lookup
    /// throws, and returns null when there is no context.
    /// </summary>
    private async Task<string?> ResolveCurrentSourceNameAsync(CurrentlyPlayingContext? playback)
    {
        if (_spotify == null || playback?.Context == null) return null;

        var ctx = playback.Context;
        var contextType = ctx.Type;
        var uri = ctx.Uri;
        if (string.IsNullOrEmpty(uri))
            return FormatContextTypeFallback(contextType);

        // Uri format: spotify:type:id
        var parts = uri.Split(':');
        if (parts.Length < 3)
            return FormatContextTypeFallback(contextType);

        // The id is the last colon-separated segment, so "spotify:album:XYZ" gives "XYZ".
        var id = parts[^1];
        try
        {
            return contextType switch
            {
                "album" => (await _spotify.Albums.Get(id))?.Name,
                "artist" => (await _spotify.Artists.Get(id))?.Name,
                "playlist" => await ResolvePlaylistNameAsync(id),
                _ => FormatContextTypeFallback(contextType)
            };
        }
        catch
        {
            return FormatContextTypeFallback(contextType);
        }
    }

    /// <summary>
    /// The only caller has already checked that _spotify is set. On failure it tries the id-prefix
    /// names, then "A playlist".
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
            return TryResolveSpotifyPlaylistByIdPattern(playlistId) ?? FormatContextTypeFallback("playlist");
        }
    }

    /// <summary>
    /// Prefixes are tested in order, specific ones before the broad "37i9dQZ" test, which would
    /// catch all the others if moved up; null means no prefix matched.
    /// </summary>
    private static string? TryResolveSpotifyPlaylistByIdPattern(string playlistId)
    {
        if (playlistId.StartsWith("37i9dQZEVXc", StringComparison.Ordinal)) return "Discover Weekly";
        if (playlistId.StartsWith("37i9dQZEVXb", StringComparison.Ordinal)) return "Release Radar";
        if (playlistId.StartsWith("37i9dQZF1E3", StringComparison.Ordinal)) return "Daily Mix";
        if (playlistId.StartsWith("37i9dQZF1Ep", StringComparison.Ordinal)) return "On Repeat";
        if (playlistId.StartsWith("37i9dQZF1EI", StringComparison.Ordinal)) return "Spotify Mix";
        if (playlistId.StartsWith("37i9dQZF1DX", StringComparison.Ordinal) || playlistId.StartsWith("37i9dQZF1DW", StringComparison.Ordinal))
            return "Spotify Playlist";
        if (playlistId.StartsWith("37i9dQZF1EY", StringComparison.Ordinal)) return "Spotify DJ";
        if (playlistId.StartsWith("37i9dQZ", StringComparison.Ordinal)) return "Spotify Playlist";
        return null;
    }

    /// <summary>
    /// Context types other than the four listed give null.
    /// </summary>
    private static string? FormatContextTypeFallback(string? contextType) => contextType switch
    {
        "playlist" => "A playlist",
        "album" => "An album",
        "artist" => "An artist",
        "show" => "A podcast",
        _ => null
    };

    /// <summary>
    /// Sends the inverse of the current shuffle state; with no active playback nothing is sent.
    /// </summary>
    public async Task ToggleShuffleAsync()
    {
        if (_spotify == null) return;
        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            if (playback == null)
            {
                RequestSucceeded();
                return;
            }

            var newState = !playback.ShuffleState;
            await _spotify.Player.SetShuffle(new PlayerShuffleRequest(newState));
            RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Cycles off to context, context to track, and track to off; an unrecognized state also moves
    /// to off.
    /// </summary>
    public async Task CycleRepeatModeAsync()
    {
        if (_spotify == null) return;
        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            if (playback == null)
            {
                RequestSucceeded();
                return;
            }

            var next = playback.RepeatState switch
            {
                "off" => PlayerSetRepeatRequest.State.Context,
                "context" => PlayerSetRepeatRequest.State.Track,
                "track" => PlayerSetRepeatRequest.State.Off,
                _ => PlayerSetRepeatRequest.State.Off
            };

            await _spotify.Player.SetRepeat(new PlayerSetRepeatRequest(next));
            RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    /// <summary>
    /// With a playing context, playback restarts in that context at the chosen track through the
    /// offset, so the following tracks come from the context; without one, only that track URI is
    /// played.
    /// </summary>
    public async Task SkipToTrackInQueueAsync(string trackUri)
    {
        if (_spotify == null) return;
        try
        {
            var playback = await _spotify.Player.GetCurrentPlayback();
            if (playback?.Context?.Uri != null)
            {
                await _spotify.Player.ResumePlayback(new PlayerResumePlaybackRequest
                {
                    ContextUri = playback.Context.Uri,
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
    /// The server is stopped first because each attempt expects a single code. The code is
    /// exchanged for tokens whose expiry is computed from ExpiresIn, so 3600 gives one hour from
    /// now. Unlike a restore, the new session connects without a profile check.
    /// </summary>
    private async Task OnAuthorizationCodeReceived(
        object? sender,
        AuthorizationCodeResponse response,
        int loginVersion)
    {
        await _server!.Stop();

        try
        {
            var token = await _oauth.RequestToken(
                new AuthorizationCodeTokenRequest(ClientId, ClientSecret, response.Code, RedirectUri));

            // A missing refresh token would leave nothing for later restores, so the authorization
            // is rejected as incomplete.
            if (string.IsNullOrEmpty(token.AccessToken) || string.IsNullOrEmpty(token.RefreshToken))
                throw new InvalidOperationException("Spotify did not return a complete account authorization.");

            var tokens = new SpotifyTokens
            {
                AccessToken = token.AccessToken,
                RefreshToken = token.RefreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn)
            };

            SpotifyClient client;
            SpotifySession session;
            lock (_sessionLock)
            {
                // The exchanged tokens are discarded if the service was disposed or a newer login
                // or ClearTokens raised the counter.
                if (_disposed || loginVersion != _loginVersion) return;
                _secretService.Set(SpotifyTokensSecretName, tokens);
                client = CreateSession(tokens);
                session = _session!;
            }

            if (ConnectSession(session, client))
                RequestSucceeded();
        }
        catch (Exception ex)
        {
            await HandleSpotifyExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Stops the callback server; if no client is connected, polling is stopped and listeners are
    /// told that authentication is off.
    /// </summary>
    private async Task OnErrorReceived(object? sender, string error, string? state)
    {
        await _server!.Stop();
        lock (_sessionLock)
        {
            // An already connected session stays in place when a new sign-in attempt fails.
            if (_spotify != null) return;
            StopPolling();
        }
        AuthenticationChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Called with _sessionLock held and replaces any earlier timer. A due time of zero makes the
    /// first poll run at once, then every three seconds.
    /// </summary>
    private void StartPolling()
    {
        StopPolling();
        _pollTimer = _timeProvider.CreateTimer(
            async _ =>
            {
                await PollCurrentTrack();
            },
            null,
            TimeSpan.Zero,
            TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Interlocked.Exchange returns the previous flag, so a tick that finds 1 returns while another
    /// poll runs. The event fires on every completed poll, even if the track is unchanged or null.
    /// </summary>
    internal async Task PollCurrentTrack()
    {
        if (Interlocked.Exchange(ref _pollInProgress, 1) != 0)
            return;
        try
        {
            var track = await GetCurrentTrackAsync();
            CurrentTrackChanged?.Invoke(this, track);
        }
        finally
        {
            // Cleared in finally, so an exception from an event handler cannot leave polling
            // blocked.
            Volatile.Write(ref _pollInProgress, 0);
        }
    }
    
    /// <summary>
    /// Under the lock it sets the disposed flag and raises the login counter, so restores and
    /// sign-in callbacks in flight cannot connect, and resets the session, which stops the timer.
    /// AuthenticationChanged is not raised.
    /// </summary>
    public void Dispose()
    {
        lock (_sessionLock)
        {
            _disposed = true;
            _loginVersion++;
            ResetSession(SpotifyServiceStatus.NotConnected);
        }
        _server?.Dispose();
    }
}
