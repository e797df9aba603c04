/*
 * Reports what a MusicCast device is currently playing and pushes a notification when it changes.
 * GetWhatsNowPlaying reads the device's play info and turns it into a CurrentTrackInfo. Connect
 * subscribes to the device event stream and starts a periodic timer. A play-info event triggers an
 * immediate read and publish. Timer ticks only read the device once no event has arrived for the
 * silence threshold, and they publish only when the snapshot's signature differs from the last one
 * published, which is state shared with the event path.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ObservableExtensions = System.ObservableExtensions;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastClient.Events;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

public class MusicCastNowPlayingUpdatesCapability : INowPlayingUpdatesCapability, IMusicCastAudioComponentCapability
{
    private readonly MusicCastAudioComponent _musicCastAudioComponent;
    private readonly INotificationService _notificationService;
    private readonly TimeProvider _time;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _eventSilenceThreshold;
    private IDisposable? _eventSubscription;
    private ITimer? _pollTimer;
    /// <summary>
    /// Raw TimeProvider timestamp of the last event (or of Connect), read by the timer thread and
    /// written by the event thread, hence the Volatile access.
    /// </summary>
    private long _lastEventTimestamp;
    /// <summary>
    /// Signature of the last published snapshot; null means nothing published since Disconnect, so
    /// the next successful poll always publishes.
    /// </summary>
    private string? _lastPublishedSignature;
    /// <summary>
    /// Single-flight flag for polling: 1 while a poll read is running, 0 otherwise.
    /// </summary>
    private int _pollInFlight;

    public MusicCastNowPlayingUpdatesCapability(MusicCastAudioComponent musicCastAudioComponent,
        INotificationService notificationService,
        TimeProvider? timeProvider = null,
        TimeSpan? pollInterval = null,
        TimeSpan? eventSilenceThreshold = null)
    {
        _musicCastAudioComponent = musicCastAudioComponent;
        _notificationService = notificationService;
        _time = timeProvider ?? TimeProvider.System;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
        _eventSilenceThreshold = eventSilenceThreshold ?? TimeSpan.FromSeconds(10);
    }

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => 
        AudioComponentType.MusicCast;

    public async Task<CurrentTrackInfo?> GetWhatsNowPlaying()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return null;

        try
        {
            // Get current playback info from MusicCast
            var playInfo = await _musicCastAudioComponent.MusicCastClient.GetPlayInfoAsync()
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);

            if (playInfo == null)
                return null;

            // Get album art URL (prepend http:// if needed)
            string? albumArtUrl = null;
            if (!string.IsNullOrWhiteSpace(playInfo.AlbumArtUrl))
            {
                albumArtUrl = playInfo.AlbumArtUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? playInfo.AlbumArtUrl
                    : $"http://{_musicCastAudioComponent.Hostname}{playInfo.AlbumArtUrl}";
            }

            // Use Track if available, otherwise fall back to Input
            var trackName = !string.IsNullOrWhiteSpace(playInfo.Track) 
                ? playInfo.Track 
                : playInfo.Input;
            var artists = playInfo.Artist;
            
            return new CurrentTrackInfo(
                trackName,
                artists,
                false,
                IsActivelyPlaying(playInfo.Playback))
            {
                AlbumArtUrl = albumArtUrl,
                Source = ResolveSourceName(playInfo.Input),
                SourceTransport = MusicCastInputSelectionCapability.GetSourceTransport(playInfo.Input)
            };
        }
        catch
        {
            // Any failure in the read collapses to null, which both publishing paths treat as
            // nothing to publish.
            return null;
        }
    }

    /// <summary>
    /// Subscribes to the MusicCast event stream for immediate change notifications and starts a
    /// safety-net poll that only republishes when the snapshot has genuinely changed.
    /// Reads still always hit the device — events are only used to know when to re-read, never as
    /// a substitute for a read.
    /// </summary>
    public void Connect()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
            return;

        // Seeding the timestamp makes a fresh connection count as recent activity, so with
        // defaults no poll read happens until 10 seconds pass without events.
        Volatile.Write(ref _lastEventTimestamp, _time.GetTimestamp());

        _eventSubscription = ObservableExtensions.Subscribe(_musicCastAudioComponent.MusicCastClient.Events, OnEventReceived);

        // The timer fires every poll interval regardless; the silence check inside the callback
        // decides whether a tick actually reads the device.
        _pollTimer = _time.CreateTimer(
            _ => _ = PollWhileEventsAreSilent(),
            state: null,
            dueTime: _pollInterval,
            period: _pollInterval);
    }

    private void OnEventReceived(MusicCastEvent e)
    {
        Volatile.Write(ref _lastEventTimestamp, _time.GetTimestamp());

        // Every event refreshes the silence timestamp, but only play-info updates cause a read.
        if (e.NetUsbPlayInfoUpdated)
            _ = FetchAndNotifyNowPlaying();
    }

    private async Task FetchAndNotifyNowPlaying()
    {
        var trackInfo = await GetWhatsNowPlaying().ConfigureAwait(false);
        if (trackInfo != null)
        {
            // The event path publishes without comparing signatures, but records the signature
            // first so a later poll will not republish the same snapshot.
            Volatile.Write(ref _lastPublishedSignature, BuildSignature(trackInfo));
            await _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, trackInfo));
        }
    }

    /// <summary>
    /// Only polls while the device has gone quiet on the event stream — a device can drop the TCP
    /// connection without a socket-level disconnect, and nothing else would catch that.
    /// Single-flight, and skips the device read entirely while events keep arriving.
    /// </summary>
    private async Task PollWhileEventsAreSilent()
    {
        // Example with defaults: if the last event was 4 seconds ago, 4 < 10 and the tick returns
        // without touching the device.
        if (_time.GetElapsedTime(Volatile.Read(ref _lastEventTimestamp)) < _eventSilenceThreshold)
            return;

        // Sets the flag to 1 only if it was 0; a tick arriving while an earlier poll is still
        // awaiting the device returns here.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
            return;

        try
        {
            var trackInfo = await GetWhatsNowPlaying().ConfigureAwait(false);
            if (trackInfo == null)
                return;

            var signature = BuildSignature(trackInfo);
            if (signature == Volatile.Read(ref _lastPublishedSignature))
                return;

            Volatile.Write(ref _lastPublishedSignature, signature);
            await _notificationService.Notify(new NowPlayingChangedNotification(AudioComponentId, trackInfo));
        }
        finally
        {
            // Reset in finally so early returns and exceptions from Notify cannot leave polling
            // blocked.
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    /// <summary>
    /// Fields are joined with the unit separator control character so adjacent values cannot run
    /// together; null fields become empty and IsPlaying renders as True or False.
    /// </summary>
    private static string BuildSignature(CurrentTrackInfo trackInfo) =>
        string.Join('\u001F', trackInfo.TrackName, trackInfo.Artists, trackInfo.AlbumArtUrl, trackInfo.IsPlaying, trackInfo.Source, trackInfo.SourceTransport);

    public void Disconnect()
    {
        _eventSubscription?.Dispose();
        _eventSubscription = null;

        _pollTimer?.Dispose();
        _pollTimer = null;

        // Clearing the signature lets the first poll after a later Connect publish even an
        // unchanged snapshot.
        Volatile.Write(ref _lastPublishedSignature, null);
    }

    private static bool IsActivelyPlaying(string playback) =>
        playback.Equals("play", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Input is lowercased first, so "NET_RADIO" maps to "Net Radio"; inputs not listed yield null.
    /// </summary>
    private static string? ResolveSourceName(string? input) =>
        string.IsNullOrWhiteSpace(input)
            ? null
            : input.ToLowerInvariant() switch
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
                _ => null,
            };
}
