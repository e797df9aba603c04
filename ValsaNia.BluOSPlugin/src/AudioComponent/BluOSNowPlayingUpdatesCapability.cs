/*
 * Turns BluOS player media reports into now-playing track info and publishes it as a
 * NowPlayingChangedNotification for this component. Updates arrive two ways. They are pushed
 * through the player's MediaChanges stream once Connect subscribes, or pulled by
 * GetWhatsNowPlaying and PlaybackStateChanged, which fetch the current media on demand. Every path
 * goes through Convert, which builds a CurrentTrackInfo and lets an optional stream playback
 * registry substitute its own result.
 */
using Blu4Net;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

public class BluOSNowPlayingUpdatesCapability : INowPlayingUpdatesCapability, IBluOSAudioComponentCapability
{
    private readonly BluOSAudioComponent _bluOSAudioComponent;
    /// <summary>
    /// Resolved on first use rather than in the constructor. GetRequiredService throws if no
    /// notification service is registered.
    /// </summary>
    private readonly Lazy<INotificationService> _notificationService;
    /// <summary>
    /// GetService yields null when no registry is registered, and Convert then keeps the info built
    /// from the device data alone.
    /// </summary>
    private readonly Lazy<IValsaNiaStreamPlaybackRegistry?> _streamPlaybackRegistry;
    /// <summary>
    /// Set by Connect and cleared by Disconnect, so a second Disconnect does nothing.
    /// </summary>
    private IDisposable? _mediaChangesSubscription;

    public BluOSNowPlayingUpdatesCapability(BluOSAudioComponent bluOSAudioComponent, IServiceProvider serviceProvider)
    {
        _bluOSAudioComponent = bluOSAudioComponent;
        _notificationService = new Lazy<INotificationService>(() => serviceProvider.GetRequiredService<INotificationService>());
        _streamPlaybackRegistry = new Lazy<IValsaNiaStreamPlaybackRegistry?>(() => serviceProvider.GetService<IValsaNiaStreamPlaybackRegistry>());
    }

    public string AudioComponentId => _bluOSAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// Returns null when the player is unavailable or the media fetch yields null. This path only
    /// returns the info and sends no notification.
    /// </summary>
    public async Task<CurrentTrackInfo?> GetWhatsNowPlaying()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return null;

        var media = await bluPlayer.GetMedia().WithErrorHandling(_bluOSAudioComponent);
        if (media == null)
            return null;

        return Convert(media);
    }

    public void Connect()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        // Errors raised by the media stream go to the component's connection error handler instead
        // of escaping the subscription.
        _mediaChangesSubscription = bluPlayer.MediaChanges.Subscribe(HandleMediaChanged, ex => _bluOSAudioComponent.HandleConnectionError(ex));
    }

    public void Disconnect()
    {
        _mediaChangesSubscription?.Dispose();
        _mediaChangesSubscription = null;
    }

    /// <summary>
    /// Pull counterpart of the push path: it fetches the media once and publishes it the same way a
    /// MediaChanges event would.
    /// </summary>
    internal async Task PlaybackStateChanged()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return;

        var media = await bluPlayer.GetMedia().WithErrorHandling(_bluOSAudioComponent);
        if (media == null)
            return;

        HandleMediaChanged(media);
    }

    private void HandleMediaChanged(PlayerMedia media)
    {
        var currentTrackInfo = Convert(media);
        _notificationService.Value.Notify(new NowPlayingChangedNotification(AudioComponentId, currentTrackInfo));
    }

    private CurrentTrackInfo Convert(PlayerMedia media)
    {
        // Titles ["Song","Artist","Album"] give the name "Song, Artist, Album". Because there are
        // exactly three titles, the artist becomes "Artist". Any other count keeps ArtistID.
        var titlesSeparatedByComma = string.Join(", ", media.Titles);
        var artists = media.ArtistID;
        if (media.Titles.Count == 3)
        {
            artists = media.Titles[1];
        }
        var currentTrackInfo = new CurrentTrackInfo(titlesSeparatedByComma, artists, false, IsActivelyPlaying(media.PlayerState))
        {
            AlbumArtUrl = media.ImageUri?.ToString(),
            Source = AmpSourceHelper.GetUserFacingSourceName(media.ServiceName),
            SourceTransport = AmpSourceHelper.ClassifySource(media.ServiceName)
        };

        // The registry sees the device playback first and may return its own track info. A missing
        // registry or a null result keeps the info built above.
        return _streamPlaybackRegistry.Value?.ObserveDevicePlayback(AudioComponentId, CreateStreamObservation(media, titlesSeparatedByComma))
               ?? currentTrackInfo;
    }

    /// <summary>
    /// Identifiers are passed in the order stream URL, song ID, trackstation ID. Playback is
    /// conclusive when either a stream URL or a service name is non-blank. It counts as a URL
    /// stream when a stream URL is present or the service is "URL" in any casing.
    /// </summary>
    internal static ValsaNiaStreamPlaybackObservation CreateStreamObservation(PlayerMedia media, string? trackName)
    {
        return new ValsaNiaStreamPlaybackObservation(
            [media.StreamUrl, media.SongID, media.TrackstationID],
            trackName,
            IsActivelyPlaying(media.PlayerState),
            IsConclusive: !string.IsNullOrWhiteSpace(media.StreamUrl) || !string.IsNullOrWhiteSpace(media.ServiceName),
            IsUrlStream: !string.IsNullOrWhiteSpace(media.StreamUrl) || string.Equals(media.ServiceName, "URL", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsLosslessQuality(string quality)
    {
        return quality.Equals("cd", StringComparison.OrdinalIgnoreCase) ||
               quality.Equals("hd", StringComparison.OrdinalIgnoreCase) ||
               quality.Equals("mhd", StringComparison.OrdinalIgnoreCase) ||
               quality.Equals("flac", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeQuality(string quality)
    {
        var upper = quality.ToUpperInvariant();
        return upper switch
        {
            "CD" => "FLAC",
            "HD" => "FLAC",
            "MHD" => "MQA",
            _ => upper
        };
    }

    /// <summary>
    /// Only Playing and Streaming count as active, and every other state maps to false.
    /// </summary>
    private static bool IsActivelyPlaying(PlayerState state)
    {
        return state switch
        {
            PlayerState.Playing or PlayerState.Streaming => true,
            _ => false
        };
    }
}
