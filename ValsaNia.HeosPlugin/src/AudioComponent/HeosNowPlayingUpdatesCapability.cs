/*
 * Builds now-playing track info for one HEOS player and pushes it as a notification when the
 * device reports a change. GetWhatsNowPlaying queries the current media and the play state, then
 * maps them to CurrentTrackInfo with album-art URLs and source metadata. When a stream registry is
 * supplied, the registry is given an observation of what the device plays and its result is
 * returned in place of the built info. Connect subscribes to the client's events for this player,
 * and each event starts a fetch that notifies only when info came back. Connect does nothing until
 * the component has a client, and Disconnect drops the subscription.
 */
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosClient.Events;
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

public class HeosNowPlayingUpdatesCapability : INowPlayingUpdatesCapability, IHeosAudioComponentCapability
{
    private HeosAudioComponent _heosAudioComponent;
    private INotificationService _notificationService;
    /// <summary>
    /// This is optional, and when it is null the locally built track info is returned.
    /// </summary>
    private readonly IValsaNiaStreamPlaybackRegistry? _streamPlaybackRegistry;
    /// <summary>
    /// Kept so that a repeated Connect or a Disconnect can dispose the earlier subscription.
    /// </summary>
    private IDisposable? _nowPlayingChangedSubscription;

    public HeosNowPlayingUpdatesCapability(
        HeosAudioComponent heosAudioComponent,
        INotificationService notificationService,
        IValsaNiaStreamPlaybackRegistry? streamPlaybackRegistry = null)
    {
        _heosAudioComponent = heosAudioComponent;
        _notificationService = notificationService;
        _streamPlaybackRegistry = streamPlaybackRegistry;
    }

    public string AudioComponentId => _heosAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public async Task<CurrentTrackInfo?> GetWhatsNowPlaying()
    {
        // Without a client the component is not connected, so callers get null instead of an
        // exception.
        if (_heosAudioComponent.HeosClient == null) return null;

        try
        {
            // Both device queries go through the shared error-handling wrapper, and any exception
            // that still escapes is caught below and reported as null.
            var nowPlaying = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.GetNowPlayingMediaAsync(_heosAudioComponent.PlayerId),
                _heosAudioComponent).ConfigureAwait(false);
            if (nowPlaying == null) return null;

            var trackName = ResolveTrackName(nowPlaying);
            var artists = nowPlaying.Artist ?? string.Empty;

            var playState = await HeosTaskExtensions.WithErrorHandling(
                _heosAudioComponent.HeosClient.GetPlayStateAsync(_heosAudioComponent.PlayerId),
                _heosAudioComponent).ConfigureAwait(false);
            // Any state other than Play, such as pause or stop, counts as not playing.
            var isPlaying = playState == PlayState.Play;
            var (primaryImageUri, fallbackImageUris) = HeosImageUriResolver.Resolve(
                nowPlaying.ImageUrl,
                nowPlaying.MediaId);

            var trackInfo = new CurrentTrackInfo(
                trackName: trackName,
                artists: artists,
                isLiked: false,
                isPlaying: isPlaying)
            {
                AlbumArtUrl = primaryImageUri?.ToString(),
                AlbumArtFallbackUrls = fallbackImageUris.Select(uri => uri.ToString()).ToArray(),
                Source = HeosSourceMetadata.GetDisplayName(nowPlaying.SourceId),
                SourceTransport = HeosSourceMetadata.GetTransport(nowPlaying.SourceId)
            };

            // When a registry is present its result is returned, and trackInfo is used only if the
            // registry is absent or returns null.
            return _streamPlaybackRegistry?.ObserveDevicePlayback(
                AudioComponentId,
                CreateStreamObservation(nowPlaying, trackName, isPlaying)) ?? trackInfo;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null, empty or whitespace Song falls back to Station, and then to an empty string. For
    /// example, Song " " with Station "News" yields "News".
    /// </summary>
    internal static string ResolveTrackName(HeosNowPlayingMedia nowPlaying) =>
        string.IsNullOrWhiteSpace(nowPlaying.Song)
            ? nowPlaying.Station ?? string.Empty
            : nowPlaying.Song;

    /// <summary>
    /// The media id and the station are both offered as identifiers. The observation counts as
    /// conclusive only when it is not a URL stream and the device gave either a source id or a
    /// non-blank media id.
    /// </summary>
    internal static ValsaNiaStreamPlaybackObservation CreateStreamObservation(
        HeosNowPlayingMedia nowPlaying,
        string trackName,
        bool isPlaying)
    {
        var isUrlStream = IsUrlStream(nowPlaying, trackName);

        return new ValsaNiaStreamPlaybackObservation(
            ResourceIdentifiers: [nowPlaying.MediaId, nowPlaying.Station],
            TrackTitle: trackName,
            IsPlaying: isPlaying,
            IsConclusive: !isUrlStream && (nowPlaying.SourceId.HasValue || !string.IsNullOrWhiteSpace(nowPlaying.MediaId)),
            IsUrlStream: isUrlStream);
    }

    /// <summary>
    /// A match on any one of the four labels is enough.
    /// </summary>
    internal static bool IsUrlStream(HeosNowPlayingMedia nowPlaying, string trackName) =>
        IsUrlStreamLabel(trackName) ||
        IsUrlStreamLabel(nowPlaying.Song) ||
        IsUrlStreamLabel(nowPlaying.Station) ||
        IsUrlStreamLabel(nowPlaying.MediaId);

    private static bool IsUrlStreamLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only letters and digits are kept, so "URL Stream", "url_stream" and "Url-Stream" all
        // reduce to "urlstream" and match regardless of case.
        var normalized = new string(value.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Equals("urlstream", StringComparison.OrdinalIgnoreCase);
    }

    public void Connect()
    {
        if (_heosAudioComponent.HeosClient == null) return;

        // Disposing first stops a repeated Connect from leaving two subscriptions firing.
        _nowPlayingChangedSubscription?.Dispose();
        _nowPlayingChangedSubscription = _heosAudioComponent.HeosClient.Events
            .OfType<PlayerNowPlayingChangedEvent>()
            .Where(e => e.PlayerId == _heosAudioComponent.PlayerId)
            .Subscribe(OnNowPlayingChanged);
    }

    private void OnNowPlayingChanged(PlayerNowPlayingChangedEvent e)
    {
        // Fetch the current media and notify subscribers
        _ = FetchAndNotifyNowPlaying();
    }

    private async Task FetchAndNotifyNowPlaying()
    {
        var trackInfo = await GetWhatsNowPlaying().ConfigureAwait(false);
        // Null means there is no client or a query failed, and no notification is sent in that
        // case.
        if (trackInfo != null)
        {
            await _notificationService.Notify(
                new NowPlayingChangedNotification(AudioComponentId, trackInfo!));
        }
    }

    public void Disconnect()
    {
        _nowPlayingChangedSubscription?.Dispose();
        _nowPlayingChangedSubscription = null;
    }
}
