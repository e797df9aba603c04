using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

/// <summary>
/// Like current song capability for Spotify plugin
/// </summary>
public class SpotifyLikeCurrentSongCapability : ILikeCurrentSongCapability
{
    /// <summary>
    /// The audio component is held only to read its Id, so notifications raised here are tagged
    /// with the component that owns this capability.
    /// </summary>
    private readonly SpotifyAudioComponent _spotifyAudioComponent;
    private readonly ISpotifyService _spotifyService;
    private readonly INotificationService _notificationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="SpotifyLikeCurrentSongCapability"/> class
    /// </summary>
    public SpotifyLikeCurrentSongCapability(
        SpotifyAudioComponent spotifyAudioComponent, 
        ISpotifyService spotifyService, 
        INotificationService notificationService)
    {
        _spotifyAudioComponent = spotifyAudioComponent;
        _spotifyService = spotifyService;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Gets the unique identifier of the audio component
    /// </summary>
    public string AudioComponentId => _spotifyAudioComponent.Id;

    /// <summary>
    /// Gets the type of audio component
    /// </summary>
    public AudioComponentType ComponentType => AudioComponentType.StreamingService;

    /// <inheritdoc />
    public async Task LikeCurrentSong()
    {
        // The returned track name is discarded; the refresh below runs only when the like call
        // reports success.
        var (success, _) = await _spotifyService.LikeCurrentSongAsync();
        if (!success)
        {
            return;
        }
        
        // Update track info and notify UI
        var trackInfo = await _spotifyService.GetCurrentTrackAsync();
        // Null means nothing is playing, so no now-playing notification is sent in that case.
        if (trackInfo != null)
        {
            // IsLiked is forced to true locally rather than trusting the freshly fetched state, so
            // the UI shows the like immediately.
            trackInfo.IsLiked = true;
            await _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, trackInfo));
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the service reports no completed OAuth sign-in;
    /// callers must sign in or restore a session first.
    /// </summary>
    private void EnsureSpotifyServiceAuthenticated()
    {
        if (!_spotifyService.IsAuthenticated)
        {
            throw new InvalidOperationException("Spotify service is not authenticated. Please login to Spotify first.");
        }
    }
}
