using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using SpotifyAPI.Web;

namespace ValsaNia.Features.Spotify.Services;

/// <summary>
/// Represents the status of the Spotify service
/// </summary>
public enum SpotifyServiceStatus
{
    /// <summary>
    /// Spotify configuration is not linked
    /// </summary>
    NotLinked,
    /// <summary>
    /// Spotify is not connected
    /// </summary>
    NotConnected,
    /// <summary>
    /// Spotify is connected
    /// </summary>
    Connected
}

/// <summary>
/// Service for interacting with Spotify
/// </summary>
public interface ISpotifyService
{
    /// <summary>
    /// Whether the user has completed OAuth authentication
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// The current status of the Spotify service
    /// </summary>
    SpotifyServiceStatus Status { get; }

    /// <summary>
    /// Occurs when the authentication status has changed
    /// </summary>
    event EventHandler<bool>? AuthenticationChanged;

    /// <summary>
    /// Occurs when the current track has changed
    /// </summary>
    event EventHandler<CurrentTrackInfo?>? CurrentTrackChanged;

    /// <summary>
    /// Clear all authentication tokens
    /// </summary>
    void ClearTokens();

    /// <summary>
    /// Attempts to restore Spotify session from saved tokens without user interaction
    /// </summary>
    /// <returns>True if session was restored successfully</returns>
    Task<bool> TryRestoreSessionAsync();

    /// <summary>
    /// Start OAuth login flow
    /// </summary>
    Task StartLoginAsync();

    /// <summary>
    /// Like the currently playing song
    /// </summary>
    /// <returns>A tuple with success status and the track name</returns>
    Task<(bool Success, string TrackName)> LikeCurrentSongAsync();

    /// <summary>
    /// Get current track information
    /// </summary>
    /// <returns>Current track information, or null if no track is playing</returns>
    Task<CurrentTrackInfo?> GetCurrentTrackAsync();

    /// <summary>
    /// Check if playback is currently active
    /// </summary>
    Task<bool> IsPlaying();

    /// <summary>
    /// Start playback
    /// </summary>
    Task Play();

    /// <summary>
    /// Pause playback
    /// </summary>
    Task Pause();

    /// <summary>
    /// Stop playback (alias for Pause in Spotify context)
    /// </summary>
    Task Stop();

    /// <summary>
    /// Skip to next track
    /// </summary>
    Task NextTrack();

    /// <summary>
    /// Skip to previous track
    /// </summary>
    Task PreviousTrack();

    /// <summary>
    /// Seek to position (in seconds)
    /// </summary>
    /// <param name="positionInSeconds">Position in seconds</param>
    Task SeekTo(int positionInSeconds);

    /// <summary>
    /// Get current playback position in seconds
    /// </summary>
    /// <returns>Current position in seconds</returns>
    Task<int> GetPosition();

    /// <summary>
    /// Get available Spotify Connect devices
    /// </summary>
    /// <returns>Array of available devices</returns>
    Task<Device[]> GetOutputDevices();

    /// <summary>
    /// Set output device for playback
    /// </summary>
    /// <param name="deviceId">The device ID to use</param>
    Task SetOutputDevice(string deviceId);
}
