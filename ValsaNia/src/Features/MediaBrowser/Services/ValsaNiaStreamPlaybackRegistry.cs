/*
 * Keeps at most one local-file stream session per audio component and lets it replace that
 * component's own now-playing and queue data once the session is detected. BeginSession replaces
 * any earlier session for the component, and CancelSession removes one. ReportPlaylistRequested
 * and ReportTrackRequested mark a session detected and move its current track.
 * ObserveDevicePlayback matches device reports against registered stream URIs, the playlist URI or
 * track titles, and ends the session on a conclusive miss. Both dictionaries and every session's
 * mutable fields are guarded by one lock, and change notifications are built under it but sent
 * after it is released.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Observes devices playing HiFi Control local file streams and exposes those
/// playback sessions as the source of truth while they are active.
/// </summary>
internal sealed class ValsaNiaStreamPlaybackRegistry(INotificationService notificationService) : IValsaNiaStreamPlaybackRegistry
{
    // A freshly started session that has not yet been detected on the device
    // survives inconclusive observations for this long before it can be ended.
    private static readonly TimeSpan DeviceTransitionGracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Guards both dictionaries and every StreamSession's mutable properties.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds one session per component id, compared ordinally; ObserveDevicePlayback, the overrides
    /// and navigation look sessions up here.
    /// </summary>
    private readonly Dictionary<string, StreamSession> _sessionsByComponent = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the same session objects keyed by session id for the Report and Cancel calls, so both
    /// maps must always be changed together.
    /// </summary>
    private readonly Dictionary<Guid, StreamSession> _sessionsById = [];

    /// <summary>
    /// A new session starts undetected, playing, at track 0, with StartedAt taken at construction.
    /// Any earlier session for the component is removed from both maps, so its id can no longer be
    /// reported or cancelled.
    /// </summary>
    internal void BeginSession(
        Guid sessionId,
        string audioComponentId,
        IReadOnlyList<ValsaNiaStreamTrackRegistration> tracks,
        Uri? playlistUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioComponentId);
        ArgumentNullException.ThrowIfNull(tracks);

        // At least one track is required because later code clamps indices to Count - 1, and
        // Math.Clamp throws when that maximum would be -1.
        if (tracks.Count == 0)
        {
            throw new ArgumentException("A stream session requires at least one track.", nameof(tracks));
        }

        lock (_sync)
        {
            if (_sessionsByComponent.Remove(audioComponentId, out StreamSession? existing))
            {
                _sessionsById.Remove(existing.SessionId);
            }

            var session = new StreamSession(sessionId, audioComponentId, tracks, playlistUri);
            _sessionsByComponent[audioComponentId] = session;
            _sessionsById[sessionId] = session;
        }
    }

    /// <summary>
    /// The lookup goes by session id first, so cancelling a session that BeginSession has already
    /// replaced is a no-op and cannot remove the newer one. No notification is sent.
    /// </summary>
    internal void CancelSession(Guid sessionId)
    {
        lock (_sync)
        {
            if (!_sessionsById.Remove(sessionId, out StreamSession? session))
            {
                return;
            }

            _sessionsByComponent.Remove(session.AudioComponentId);
        }
    }

    internal void ReportPlaylistRequested(Guid sessionId, int startTrackIndex = 0)
    {
        StreamSession session;

        lock (_sync)
        {
            if (!_sessionsById.TryGetValue(sessionId, out StreamSession? active))
            {
                return;
            }

            session = active;
            bool changedDetection = !session.IsDetected;
            // The index is clamped into range: 7 with three tracks becomes 2, and -1 becomes 0.
            int clampedIndex = Math.Clamp(startTrackIndex, 0, session.Tracks.Count - 1);
            bool changedTrack = session.CurrentTrackIndex != clampedIndex;
            session.IsDetected = true;
            // IsPlaying is forced on only for a first detection or a track change, so a repeated
            // request for the current track leaves a paused state intact.
            if (changedDetection || changedTrack)
            {
                session.IsPlaying = true;
            }
            session.CurrentTrackIndex = clampedIndex;
        }

        // This runs after the lock is released, so NotifySessionChanged checks again that the
        // session is still registered.
        NotifySessionChanged(session);
    }

    internal void ReportTrackRequested(Guid sessionId, string filePath)
    {
        StreamSession session;

        lock (_sync)
        {
            if (!_sessionsById.TryGetValue(sessionId, out StreamSession? active))
            {
                return;
            }

            session = active;
            // File paths are compared case-insensitively. An unmatched path changes nothing and
            // sends no notification.
            int index = session.Tracks.FindIndex(track =>
                string.Equals(track.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return;
            }

            bool changedTrack = session.CurrentTrackIndex != index;
            bool changedDetection = !session.IsDetected;
            session.CurrentTrackIndex = index;
            session.IsDetected = true;
            if (changedDetection || changedTrack)
            {
                session.IsPlaying = true;
            }
        }

        NotifySessionChanged(session);
    }

    /// <summary>
    /// Returns the override now-playing info, or null when the component has no session, the
    /// session has just ended, or it is still undetected.
    /// </summary>
    public CurrentTrackInfo? ObserveDevicePlayback(
        string audioComponentId,
        ValsaNiaStreamPlaybackObservation observation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioComponentId);
        ArgumentNullException.ThrowIfNull(observation);

        StreamSession session;
        bool notify = false;

        lock (_sync)
        {
            if (!_sessionsByComponent.TryGetValue(audioComponentId, out session!))
            {
                return null;
            }

            // Any one of three kinds of evidence counts as seeing the session: a matched track, a
            // matched playlist URI, or a URL stream reported within the grace period.
            int observedIndex = FindTrackIndex(session, observation);
            bool observedPlaylist = MatchesPlaylist(session, observation.ResourceIdentifiers);
            bool inObservedTransitionGrace = observation.IsUrlStream
                // A URL stream counts as evidence only while a new session
                // is still within its grace period.
                && DateTimeOffset.UtcNow - session.StartedAt < DeviceTransitionGracePeriod;
            bool observedSession = observedIndex >= 0 || observedPlaylist || inObservedTransitionGrace;

            if (observedSession)
            {
                // The track index moves only on a URI or title match. A playlist-only or
                // grace-only match keeps the current index and just updates detection and play
                // state.
                if (observedIndex >= 0 && session.CurrentTrackIndex != observedIndex)
                {
                    session.CurrentTrackIndex = observedIndex;
                    notify = true;
                }

                // A notification is needed on first detection or when the device's play state
                // differs from the stored one.
                notify |= !session.IsDetected || session.IsPlaying != observation.IsPlaying;
                session.IsDetected = true;
                session.IsPlaying = observation.IsPlaying;
            }
            else
            {
                // Only conclusive observations may end the session; anything
                // else leaves the existing session in place.
                if (observation.IsConclusive
                    && (session.IsDetected
                        || DateTimeOffset.UtcNow - session.StartedAt >= DeviceTransitionGracePeriod))
                {
                    // A conclusive miss ends a detected session at once. An undetected session
                    // ends only after the grace period, so a conclusive miss 4 s after
                    // BeginSession is ignored while one at 12 s ends it.
                    _sessionsByComponent.Remove(audioComponentId);
                    _sessionsById.Remove(session.SessionId);
                    NotifyStreamEnded(audioComponentId);
                    return null;
                }

                // An undetected session that survived the miss stays silent, so the device's own
                // data is still shown.
                if (!session.IsDetected)
                {
                    return null;
                }

                // A detected session that did not match still follows the device's reported play
                // state.
                notify |= session.IsPlaying != observation.IsPlaying;
                session.IsPlaying = observation.IsPlaying;
            }

            if (!session.IsDetected)
            {
                return null;
            }
        }

        if (notify)
        {
            NotifySessionChanged(session);
        }

        return CreateNowPlaying(session);
    }

    /// <summary>
    /// Only detected sessions override, so a stream the device has not yet picked up never hides
    /// the device's own now-playing data.
    /// </summary>
    public CurrentTrackInfo? GetNowPlayingOverride(string audioComponentId)
    {
        lock (_sync)
        {
            return _sessionsByComponent.TryGetValue(audioComponentId, out var session) && session.IsDetected
                ? CreateNowPlaying(session)
                : null;
        }
    }

    public QueueState? GetQueueStateOverride(string audioComponentId, bool fullQueue = false)
    {
        lock (_sync)
        {
            // The queue override follows the same detected-only rule as the now-playing override.
            return _sessionsByComponent.TryGetValue(audioComponentId, out var session) && session.IsDetected
                ? CreateQueueState(session, fullQueue)
                : null;
        }
    }

    /// <summary>
    /// Returns false only when the component has no session; unlike the overrides, this also
    /// applies to undetected sessions.
    /// </summary>
    public bool TryGetNavigationTarget(
        string audioComponentId,
        ValsaNiaStreamNavigationDirection direction,
        out ValsaNiaStreamNavigationTarget? target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioComponentId);

        if (direction is not ValsaNiaStreamNavigationDirection.Next
            and not ValsaNiaStreamNavigationDirection.Previous)
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        lock (_sync)
        {
            target = null;
            if (!_sessionsByComponent.TryGetValue(audioComponentId, out StreamSession? session))
            {
                return false;
            }

            // The direction's integer value is added to the current index as an offset.
            int index = session.CurrentTrackIndex + (int)direction;
            if (index < 0 || index >= session.Tracks.Count)
            {
                // The session still owns the routing decision. Returning true
                // prevents a device/local-library fallback from running the
                // old selected-folder queue behind a HiFi Control stream.
                return true;
            }

            StreamTrack track = session.Tracks[index];
            // PlaybackUri is the playlist's per-index URI when one was registered and the track's
            // stream URI otherwise.
            target = new ValsaNiaStreamNavigationTarget(track.PlaybackUri, track.Title);
            return true;
        }
    }

    /// <summary>
    /// The now-playing and queue snapshots are taken under the lock, then sent without awaiting,
    /// now-playing first and queue second. Removed or undetected sessions send nothing.
    /// </summary>
    private void NotifySessionChanged(StreamSession session)
    {
        CurrentTrackInfo nowPlaying;
        QueueState queue;

        lock (_sync)
        {
            if (!_sessionsById.ContainsKey(session.SessionId) || !session.IsDetected)
            {
                return;
            }

            nowPlaying = CreateNowPlaying(session);
            queue = CreateQueueState(session, fullQueue: false);
        }

        _ = NotifySessionChangedAsync(session.AudioComponentId, nowPlaying, queue);
    }

    /// <summary>
    /// Runs on the thread pool because ObserveDevicePlayback calls this while holding _sync.
    /// </summary>
    private void NotifyStreamEnded(string audioComponentId) =>
        Task.Run(() => notificationService.Notify(
            new ValsaNiaStreamPlaybackEndedNotification(audioComponentId)));

    private async Task NotifySessionChangedAsync(
        string audioComponentId,
        CurrentTrackInfo nowPlaying,
        QueueState queue)
    {
        await notificationService
            .Notify(new NowPlayingChangedNotification(audioComponentId, nowPlaying))
            .ConfigureAwait(false);
        await notificationService
            .Notify(new QueueChangedNotification(audioComponentId, queue))
            .ConfigureAwait(false);
    }

    private static CurrentTrackInfo CreateNowPlaying(StreamSession session)
    {
        StreamTrack track = session.Tracks[Math.Clamp(
            session.CurrentTrackIndex,
            0,
            session.Tracks.Count - 1)];
        // The codec is the upper-cased extension, so "song.flac" reports "FLAC".
        string codec = Path.GetExtension(track.FilePath).TrimStart('.').ToUpperInvariant();

        return new CurrentTrackInfo(
            track.Title,
            "Local file",
            IsMuted: false,
            session.IsPlaying)
        {
            Source = "HiFi Control",
            SourceTransport = AudioSourceTransport.Library,
            PlaybackOrigin = PlaybackOrigin.FileBrowser,
            Codec = codec
        };
    }

    private static QueueState CreateQueueState(StreamSession session, bool fullQueue)
    {
        // Unless fullQueue is set, only upcoming tracks are listed. With five tracks and current
        // index 1, firstIndex is 2, giving positions 1 to 3 with QueueIds ending in :2, :3 and :4.
        // On the last track, firstIndex equals Count and the queue is empty.
        int firstIndex = fullQueue ? 0 : Math.Min(session.CurrentTrackIndex + 1, session.Tracks.Count);
        var tracks = session.Tracks
            .Skip(firstIndex)
            .Select((track, index) => new QueueTrackInfo
            {
                Position = index + 1,
                Title = track.Title,
                Artist = "Local file",
                Source = "HiFi Control",
                SourceName = "HiFi Control",
                IsUserQueued = true,
                QueueId = $"{session.SessionId:N}:{firstIndex + index}"
            })
            .ToArray();

        return new QueueState
        {
            Tracks = tracks,
            TotalCount = tracks.Length,
            CurrentTrackIndex = fullQueue ? session.CurrentTrackIndex : 0,
            IsReadOnly = true,
            RepeatMode = QueueRepeatMode.Off,
            IsShuffleEnabled = false
        };
    }

    /// <summary>
    /// URI identifiers are tried first, in observation order, and the first matching track wins.
    /// Titles are only a fallback, and the current track is preferred so duplicate titles do not
    /// make the index jump. Returns -1 when nothing matches.
    /// </summary>
    private static int FindTrackIndex(
        StreamSession session,
        ValsaNiaStreamPlaybackObservation observation)
    {
        foreach (string value in observation.ResourceIdentifiers.Where(value =>
            !string.IsNullOrWhiteSpace(value)))
        {
            var identifiers = ExpandIdentifier(value).ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < session.Tracks.Count; index++)
            {
                if (IdentifiersMatch(session.Tracks[index].Identifiers, identifiers))
                {
                    return index;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(observation.TrackTitle))
        {
            return -1;
        }

        string observedTitle = NormalizeTitle(observation.TrackTitle);
        int current = Math.Clamp(session.CurrentTrackIndex, 0, session.Tracks.Count - 1);
        if (string.Equals(
            session.Tracks[current].NormalizedTitle,
            observedTitle,
            StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        return session.Tracks.FindIndex(track => string.Equals(
            track.NormalizedTitle,
            observedTitle,
            StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesPlaylist(
        StreamSession session,
        IEnumerable<string> identifiers)
    {
        // A session without a playlist URI has no identifiers, so it never matches here.
        if (session.PlaylistIdentifiers.Count == 0)
        {
            return false;
        }

        var observed = identifiers
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(ExpandIdentifier)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return IdentifiersMatch(session.PlaylistIdentifiers, observed);
    }

    private static bool IdentifiersMatch(
        IReadOnlySet<string> registeredIdentifiers,
        IReadOnlySet<string> observedIdentifiers)
    {
        return observedIdentifiers.Any(observed => registeredIdentifiers.Any(registered =>
            string.Equals(observed, registered, StringComparison.OrdinalIgnoreCase)
            || (registered.Length >= 8 && observed.Contains(registered, StringComparison.OrdinalIgnoreCase))));
    }

    private static HashSet<string> CreateIdentifiers(Uri uri)
    {
        return ExpandIdentifier(uri.AbsoluteUri).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each pass yields the trimmed value, plus its absolute URI and path when it parses as an
    /// absolute URI, then unescapes it. "a%2520b" yields "a%2520b", then "a%20b", then "a b". The
    /// loop stops early once unescaping changes nothing, and duplicates are absorbed by the
    /// callers' hash sets.
    /// </summary>
    private static IEnumerable<string> ExpandIdentifier(string value)
    {
        var current = value.Trim();
        if (current.Length == 0)
        {
            yield break;
        }

        // Some renderers preserve the stream URL but escape a second time when
        // reporting their transport URI/current track resource.
        for (int pass = 0; pass < 3; pass++)
        {
            yield return current;

            if (Uri.TryCreate(current, UriKind.Absolute, out var uri))
            {
                yield return uri.AbsoluteUri;
                yield return uri.AbsolutePath;
            }

            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(current);
            }
            catch (UriFormatException)
            {
                break;
            }

            if (string.Equals(decoded, current, StringComparison.Ordinal))
            {
                break;
            }

            current = decoded;
        }
    }

    /// <summary>
    /// Strips surrounding whitespace, any directory part and the extension, so " Song.mp3 " becomes
    /// "Song".
    /// </summary>
    private static string NormalizeTitle(string title) =>
        Path.GetFileNameWithoutExtension(title.Trim());

    /// <summary>
    /// Its mutable properties are written only while _sync is held.
    /// </summary>
    private sealed class StreamSession
    {
        public StreamSession(
            Guid sessionId,
            string audioComponentId,
            IReadOnlyList<ValsaNiaStreamTrackRegistration> tracks,
            Uri? playlistUri)
        {
            SessionId = sessionId;
            AudioComponentId = audioComponentId;
            // Registrations are converted once, so identifier sets and normalized titles are not
            // recomputed on every observation.
            Tracks = tracks.Select(track => new StreamTrack(track)).ToList();
            PlaylistIdentifiers = playlistUri is null
                ? []
                : CreateIdentifiers(playlistUri);
        }

        public Guid SessionId { get; }

        public string AudioComponentId { get; }

        public List<StreamTrack> Tracks { get; }

        public HashSet<string> PlaylistIdentifiers { get; }

        public int CurrentTrackIndex { get; set; }

        public bool IsDetected { get; set; }

        /// <summary>
        /// A new session counts as playing until a request or an observation says otherwise.
        /// </summary>
        public bool IsPlaying { get; set; } = true;

        /// <summary>
        /// This timestamp is measured against DeviceTransitionGracePeriod both for URL-stream
        /// evidence and for ending undetected sessions.
        /// </summary>
        public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    }

    private sealed class StreamTrack
    {
        public StreamTrack(ValsaNiaStreamTrackRegistration registration)
        {
            FilePath = registration.FilePath;
            Title = Path.GetFileNameWithoutExtension(registration.FilePath);
            // Normalizing again can differ from Title: "a.b.flac" gives Title "a.b" but
            // NormalizedTitle "a", and an observed "a.b" normalizes to "a" as well.
            NormalizedTitle = NormalizeTitle(Title);

            Identifiers = CreateIdentifiers(registration.StreamUri);
            // Without a per-index playlist URI, navigation falls back to the track's own stream
            // URI.
            PlaybackUri = registration.PlaybackUri ?? registration.StreamUri;
        }

        public string FilePath { get; }
        public string Title { get; }
        public string NormalizedTitle { get; }
        public HashSet<string> Identifiers { get; }
        public Uri PlaybackUri { get; }
    }
}
