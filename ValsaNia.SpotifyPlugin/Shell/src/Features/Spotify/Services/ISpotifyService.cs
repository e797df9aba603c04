/*
 * Defines the contract for a Spotify integration. It covers session state, login and session
 * restore, playback and seek control, output device choice, queue inspection, and shuffle and
 * repeat changes. Events fire when authentication or the current track changes. The underlying
 * SpotifyAPI.Web client is exposed as nullable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using SpotifyAPI.Web;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

public enum SpotifyServiceStatus
{
    NotLinked,
    NotConnected,
    Connected
}

/// <summary>
/// Outcome of StartLoginAsync, keeping cancellation, denial and timeout apart from a general
/// failure.
/// </summary>
public enum SpotifyLoginResult
{
    Connected,
    Cancelled,
    Denied,
    TimedOut,
    Failed
}

public interface ISpotifyService
{
    bool IsAuthenticated { get; }
    SpotifyServiceStatus Status { get; }
    string? ClientId { get; }

    SpotifyClient? ApiClient { get; }

    event EventHandler<bool>? AuthenticationChanged;
    event EventHandler<CurrentTrackInfo?>? CurrentTrackChanged;

    void ClearTokens();
    Task<bool> TryRestoreSessionAsync();
    Task<SpotifyLoginResult> StartLoginAsync(string clientId, CancellationToken cancellationToken);
    /// <summary>
    /// The result pairs a success flag with a message.
    /// </summary>
    Task<(bool Success, string Message)> ToggleLikeCurrentSongAsync();
    Task<CurrentTrackInfo?> GetCurrentTrackAsync();

    /// <summary>
    /// The nullable result allows a third answer besides playing or not playing.
    /// </summary>
    Task<bool?> IsPlaying();
    Task Play();
    Task Pause();
    Task Stop();
    Task NextTrack();
    Task PreviousTrack();
    /// <summary>
    /// Position is given in whole seconds.
    /// </summary>
    Task SeekTo(int positionInSeconds);
    Task<int?> GetPosition();

    Task<Device[]> GetOutputDevices();
    Task SetOutputDevice(string deviceId);
    Task<QueueState?> GetQueueStateAsync();
    Task ToggleShuffleAsync();
    Task CycleRepeatModeAsync();
    Task SkipToTrackInQueueAsync(string trackUri);
}
