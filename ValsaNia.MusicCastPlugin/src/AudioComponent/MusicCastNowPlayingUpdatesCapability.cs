/*
 * Publishes now-playing changes for a MusicCast device. Device events drive it, with polling as a
 * backup when events stop arriving. Connect stamps the last-event time, subscribes OnEventReceived
 * and starts a timer. Every event refreshes that stamp, and a play-info event fetches the track
 * and notifies unconditionally. Timer ticks fetch only after a silence threshold has passed with
 * no events, and notify only when the track signature differs from the last published one, which
 * both paths write. Disconnect stops both sources and clears the signature, so the first poll
 * after reconnecting republishes even an unchanged track.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient.Events;
using ValsaNia.MusicCastClient.Models;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

public class MusicCastNowPlayingUpdatesCapability(
    MusicCastAudioComponent musicCastAudioComponent,
    INotificationService notificationService,
    TimeProvider? timeProvider = null,
    TimeSpan? pollInterval = null,
    TimeSpan? eventSilenceThreshold = null)
    : INowPlayingUpdatesCapability, IMusicCastAudioComponentCapability
{
    private MusicCastAudioComponent _musicCastAudioComponent = musicCastAudioComponent;
    private INotificationService _notificationService = notificationService;
    /// <summary>
    /// The clock and both intervals are injectable. With the defaults, if events stop, ticks in the
    /// first ten seconds return early, then polling fetches every second while the silence lasts.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly TimeSpan _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
    private readonly TimeSpan _eventSilenceThreshold = eventSilenceThreshold ?? TimeSpan.FromSeconds(10);
    private IDisposable? _eventSubscription;
    private ITimer? _pollTimer;
    /// <summary>
    /// Timestamp from _time.GetTimestamp. It is read and written through Volatile because the event
    /// callback and the timer callback both touch it.
    /// </summary>
    private long _lastEventTimestamp;
    /// <summary>
    /// Signature of the last notified track; null means nothing has been published since
    /// connecting.
    /// </summary>
    private string? _lastPublishedSignature;
    /// <summary>
    /// 0/1 flag that makes a tick arriving during a slow fetch return at once instead of starting a
    /// second fetch.
    /// </summary>
    private int _pollInFlight;

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// Fetches current play information from the device.
    /// Used for both WebSocket-triggered updates and startup/reconnect initial state.
    /// </summary>
    public async Task<CurrentTrackInfo?> GetWhatsNowPlaying()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return null;
        }

        try
        {
            PlayInfo? playInfo = await _musicCastAudioComponent.MusicCastClient.GetPlayInfoAsync()
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
            if (playInfo == null)
            {
                return null;
            }

            string? albumArtUrl = null;
            if (string.IsNullOrWhiteSpace(playInfo.AlbumArtUrl) == false)
            {
                albumArtUrl = playInfo.AlbumArtUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? playInfo.AlbumArtUrl
                    : $"http://{_musicCastAudioComponent.Hostname}{playInfo.AlbumArtUrl}";
            }

            // When the device doesn't populate the Track field, show the input source instead.
            string NowPlayingInfo = string.IsNullOrWhiteSpace(playInfo.Track) ? playInfo.Input : playInfo.Track;
            // IsPlaying is true only for a playback value of "play" in any case. Source is null
            // for inputs that ResolveSourceName does not list, and the transport comes from the
            // shared input classifier.
            return new CurrentTrackInfo(
                NowPlayingInfo,
                playInfo.Artist,
                false,
                IsActivelyPlaying(playInfo.Playback))
            {
                AlbumArtUrl = albumArtUrl,
                Source = ResolveSourceName(playInfo.Input),
                SourceTransport = MusicCastInputSelectionCapability.GetSourceTransport(playInfo.Input),
            };
        }
        catch
        {
            // Device may not be reachable; return null
            return null;
        }
    }

    public void Connect()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        // Stamping now makes the poller wait a full silence threshold before its first fetch.
        // Without it, the zero default would make the elapsed time huge and polling would start on
        // the first tick.
        Volatile.Write(ref _lastEventTimestamp, _time.GetTimestamp());
        _eventSubscription = _musicCastAudioComponent.MusicCastClient.Events.Subscribe(OnEventReceived);
        _pollTimer = _time.CreateTimer(
            _ => _ = PollWhileEventsAreSilent(),
            state: null,
            dueTime: _pollInterval,
            period: _pollInterval);
    }

    private void OnEventReceived(MusicCastEvent e)
    {
        // Every event, not only play-info updates, resets the silence clock, so any device traffic
        // suppresses polling.
        Volatile.Write(ref _lastEventTimestamp, _time.GetTimestamp());

        if (e.NetUsbPlayInfoUpdated)
        {
            // Track changed — refresh and notify
            _ = FetchAndNotifyNowPlaying();
        }
    }

    private async Task FetchAndNotifyNowPlaying()
    {
        CurrentTrackInfo? trackInfo = await GetWhatsNowPlaying().ConfigureAwait(false);
        if (trackInfo != null)
        {
            // Storing the signature here keeps the poller from re-sending the same track the event
            // path just published. This path itself notifies even when nothing changed.
            Volatile.Write(ref _lastPublishedSignature, BuildSignature(trackInfo));
            await _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, trackInfo));
        }
    }

    private async Task PollWhileEventsAreSilent()
    {
        // While events are recent, the tick does nothing.
        if (_time.GetElapsedTime(Volatile.Read(in _lastEventTimestamp)) < _eventSilenceThreshold)
        {
            return;
        }

        // Atomically flips the flag from 0 to 1. A nonzero result means another poll still owns
        // it.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
        {
            return;
        }

        try
        {
            CurrentTrackInfo? trackInfo = await GetWhatsNowPlaying().ConfigureAwait(false);
            if (trackInfo is null)
            {
                return;
            }

            string signature = BuildSignature(trackInfo);
            // An unchanged track sends nothing, so silent polling only notifies on real changes.
            if (signature == Volatile.Read(in _lastPublishedSignature))
            {
                return;
            }

            Volatile.Write(ref _lastPublishedSignature, signature);
            await _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, trackInfo));
        }
        finally
        {
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    private static string BuildSignature(CurrentTrackInfo trackInfo)
    {
        // Fields are joined with the unit-separator character, so text inside one field is
        // unlikely to collide with a field boundary. Null fields become empty, and IsPlaying
        // renders as "True" or "False".
        return string.Join('\u001f',
            trackInfo.TrackName,
            trackInfo.Artists,
            trackInfo.AlbumArtUrl,
            trackInfo.IsPlaying,
            trackInfo.Source,
            trackInfo.SourceTransport);
    }

    public void Disconnect()
    {
        _eventSubscription?.Dispose();
        _eventSubscription = null;
        _pollTimer?.Dispose();
        _pollTimer = null;
        // Clearing the signature makes the next poll treat whatever is playing as new.
        Volatile.Write(ref _lastPublishedSignature, null);
    }

    private static bool IsActivelyPlaying(string playback)
    {
        return playback.Equals("play", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a MusicCast network input source ID to a human-readable source name.
    /// </summary>
    private static string? ResolveSourceName(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // Only the listed network service IDs get a name. Any other input, such as HDMI or
        // optical, yields null.
        return input.ToLowerInvariant() switch
        {
            "spotify" => "Spotify",
            "airplay" => "AirPlay",
            "net_radio" => "Net Radio",
            "server" => "Media Server",
            "tidal" => "TIDAL",
            "deezer" => "Deezer",
            "amazon_music" => "Amazon Music",
            "pandora" => "Pandora",
            "rhapsody" => "Rhapsody",
            "napster" => "Napster",
            "siriusxm" => "SiriusXM",
            _ => null
        };
    }
}
