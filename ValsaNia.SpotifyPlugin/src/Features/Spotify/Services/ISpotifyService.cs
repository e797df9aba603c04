/*
 * Declares a Spotify service contract covering authentication state, session restore and login,
 * playback control, output devices and queue operations, with events for authentication and
 * current-track changes.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using SpotifyAPI.Web;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

/// <summary>
/// There are three status values, ordered from NotLinked to Connected.
/// </summary>
public enum SpotifyServiceStatus
{
    NotLinked,
    NotConnected,
    Connected
}

public interface ISpotifyService
{
    bool IsAuthenticated { get; }
    SpotifyServiceStatus Status { get; }
    /// <summary>
    /// The client is nullable, so callers must check it before use.
    /// </summary>
    SpotifyClient? ApiClient { get; }

    event EventHandler<bool>? AuthenticationChanged;
    event EventHandler<CurrentTrackInfo?>? CurrentTrackChanged;

    void ClearTokens();
    Task<bool> TryRestoreSessionAsync();
    Task StartLoginAsync();
    /// <summary>
    /// The result pairs a success flag with an optional message.
    /// </summary>
    Task<(bool success, string? message)> ToggleLikeCurrentSongAsync();
    Task<CurrentTrackInfo?> GetCurrentTrackAsync();

    /// <summary>
    /// A null result is a third outcome, distinct from false.
    /// </summary>
    Task<bool?> IsPlaying();
    Task Play();
    Task Pause();
    Task Stop();
    Task NextTrack();
    Task PreviousTrack();
    Task SeekTo(int positionInSeconds);
    Task<int?> GetPosition();
    Task<Device[]> GetOutputDevices();
    Task SetOutputDevice(string deviceId);

    Task<QueueState?> GetQueueStateAsync();
    Task ToggleShuffleAsync();
    Task CycleRepeatModeAsync();
    Task SkipToTrackInQueueAsync(string trackUri);
}
