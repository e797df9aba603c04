/*
 * Tracks stream playback sessions, each an ordered list of local-file tracks served to one audio
 * component, and matches them against what the device reports. Each session is indexed by
 * component id and by session id under one lock, and a new session for a component replaces the
 * old one. Playlist and track requests, and device observations matched by URL identifiers or
 * title, mark a session detected, move its current track and set its playing state. Only detected
 * sessions produce now-playing and queue overrides. Change notifications run outside the lock, and
 * a conclusive unmatched observation ends the session.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class ValsaNiaStreamPlaybackRegistry(INotificationService notificationService)
    : IValsaNiaStreamPlaybackSessions, IValsaNiaStreamPlaybackRegistry
{
    /// <summary>
    /// Guards both dictionaries and the mutable fields of every session.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds at most one session per component, and is kept in step with _sessionsById on every add
    /// and remove.
    /// </summary>
    private readonly Dictionary<string, StreamSession> _sessionsByComponent = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, StreamSession> _sessionsById = [];

    /// <summary>
    /// Tracks must be non-empty because every index clamp below uses Tracks.Count - 1, and
    /// Math.Clamp throws when that upper bound drops below zero.
    /// </summary>
    public void BeginSession(
        Guid sessionId,
        string audioComponentId,
        IReadOnlyList<ValsaNiaStreamTrackRegistration> tracks,
        Uri playlistUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioComponentId);
        ArgumentNullException.ThrowIfNull(tracks);
        if (tracks.Count == 0)
        {
            throw new ArgumentException("A stream session requires at least one track.", nameof(tracks));
        }

        lock (_sync)
        {
            // Removing the old session from both indexes means its id no longer gets leases or
            // accepts reports.
            if (_sessionsByComponent.Remove(
                    audioComponentId,
                    out var existingSession))
            {
                _sessionsById.Remove(existingSession.SessionId);
            }

            var session = new StreamSession(sessionId, audioComponentId, tracks, playlistUri);
            _sessionsByComponent[audioComponentId] = session;
            _sessionsById[sessionId] = session;
        }
    }

    /// <summary>
    /// Unknown ids are ignored. No notification is sent on cancel.
    /// </summary>
    public void CancelSession(Guid sessionId)
    {
        lock (_sync)
        {
            if (!_sessionsById.Remove(sessionId, out var session))
            {
                return;
            }

            _sessionsByComponent.Remove(session.AudioComponentId);
        }
    }

    /// <summary>A cancelled or replaced session gets no lease, so its links stop being served.</summary>
    public LocalFileStreamLease? AcquireLease(Guid sessionId)
    {
        lock (_sync)
            return _sessionsById.ContainsKey(sessionId) ? new LocalFileStreamLease() : null;
    }

    public void ReportPlaylistRequested(Guid sessionId, int startTrackIndex = 0)
    {
        StreamSession session;
        lock (_sync)
        {
            if (!_sessionsById.TryGetValue(sessionId, out var foundSession))
            {
                return;
            }

            session = foundSession;
            var wasDetected = session.IsDetected;
            // An out-of-range start index is pulled into the list, e.g. with 5 tracks a request
            // for 9 becomes 4 and one for -2 becomes 0.
            var requestedIndex = Math.Clamp(
                startTrackIndex,
                0,
                session.Tracks.Count - 1);
            var changedTrack = session.CurrentTrackIndex != requestedIndex;
            session.IsDetected = true;
            // Playing is forced on only at first detection or on a track change, so repeating a
            // request for the current track keeps a paused state.
            if (!wasDetected || changedTrack)
            {
                session.IsPlaying = true;
            }
            session.CurrentTrackIndex = requestedIndex;
        }

        // Runs outside the lock; NotifySessionChanged re-checks under the lock that the session
        // still exists.
        NotifySessionChanged(session);
    }

    public void ReportTrackRequested(Guid sessionId, string filePath)
    {
        StreamSession session;
        lock (_sync)
        {
            if (!_sessionsById.TryGetValue(sessionId, out var foundSession))
            {
                return;
            }

            session = foundSession;
            // Paths compare case-insensitively on Windows and exactly elsewhere. With duplicate
            // paths the first match wins.
            var requestedIndex = session.Tracks.FindIndex(track =>
                string.Equals(
                    track.FilePath,
                    filePath,
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal));
            // An unknown path leaves the session untouched and undetected.
            if (requestedIndex < 0)
            {
                return;
            }

            var changedTrack = session.CurrentTrackIndex != requestedIndex;
            var wasDetected = session.IsDetected;
            session.CurrentTrackIndex = requestedIndex;
            session.IsDetected = true;
            if (!wasDetected || changedTrack)
            {
                session.IsPlaying = true;
            }
        }

        NotifySessionChanged(session);
    }

    /// <summary>
    /// Returns null when the component has no session, when the session ends here, or when an
    /// unmatched observation arrives before the session was ever detected.
    /// </summary>
    public CurrentTrackInfo? ObserveDevicePlayback(
        string audioComponentId,
        ValsaNiaStreamPlaybackObservation observation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioComponentId);
        ArgumentNullException.ThrowIfNull(observation);

        StreamSession session;
        var shouldNotifyChange = false;

        lock (_sync)
        {
            if (!_sessionsByComponent.TryGetValue(
                    audioComponentId,
                    out var foundSession))
            {
                return null;
            }

            session = foundSession;

            var observedIndex = FindTrackIndex(session, observation);
            var matchesPlaylist = MatchesPlaylist(
                session,
                observation.ResourceIdentifiers);
            // URL-stream observations that match neither a track nor the playlist are still
            // treated as this session within the first 10 seconds, because the renderer may
            // report transient identifiers before the track URL.
            var arePreTrackUrlIdsTransient =
                observation.IsUrlStream
                && DateTimeOffset.UtcNow - session.StartedAt
                < DeviceTransitionGracePeriod;

            if (observedIndex >= 0
                || matchesPlaylist
                || arePreTrackUrlIdsTransient)
            {
                if (observedIndex >= 0
                    && session.CurrentTrackIndex != observedIndex)
                {
                    session.CurrentTrackIndex = observedIndex;
                    shouldNotifyChange = true;
                }

                // Besides a track change, a notification is due on first detection or when the
                // reported play state differs.
                shouldNotifyChange |=
                    !session.IsDetected
                    || session.IsPlaying != observation.IsPlaying;
                session.IsDetected = true;
                session.IsPlaying = observation.IsPlaying;
            }
            else
            {
                // Some DLNA renderers transition directly from one track to
                // another without first reporting STOPPED. Only an explicit
                // idle/done observation or a grace-period timeout may treat
                // an unmatched URL as the renderer's next native track.
                if (observation.IsConclusive)
                {
                    // A conclusive unmatched report ends the session only once it was detected or
                    // the grace period has passed. For example, one arriving 4 seconds after start
                    // with nothing detected leaves the session alive and returns null.
                    if (session.IsDetected
                        || DateTimeOffset.UtcNow - session.StartedAt
                        >= DeviceTransitionGracePeriod)
                    {
                        // Both indexes are cleared while still under the lock. The end
                        // notification is queued onto the thread pool.
                        _sessionsByComponent.Remove(audioComponentId);
                        _sessionsById.Remove(session.SessionId);
                        NotifyStreamEnded(audioComponentId);
                        return null;
                    }
                }

                // Reached with a detected session only for non-conclusive reports, which keep the
                // current track but mirror the device's play state.
                if (session.IsDetected)
                {
                    shouldNotifyChange |=
                        session.IsPlaying != observation.IsPlaying;
                    session.IsPlaying = observation.IsPlaying;
                }
                else
                {
                    return null;
                }
            }

            if (!session.IsDetected)
            {
                return null;
            }
        }

        if (shouldNotifyChange)
        {
            NotifySessionChanged(session);
        }

        return CreateNowPlaying(session);
    }

    public CurrentTrackInfo? GetNowPlayingOverride(string audioComponentId)
    {
        lock (_sync)
        {
            return _sessionsByComponent.TryGetValue(
                       audioComponentId,
                       out var session)
                   && session.IsDetected
                ? CreateNowPlaying(session)
                : null;
        }
    }

    /// <summary>
    /// fullQueue chooses between the whole track list and only the tracks after the current one;
    /// see CreateQueueState.
    /// </summary>
    public QueueState? GetQueueStateOverride(string audioComponentId, bool fullQueue = false)
    {
        lock (_sync)
        {
            return _sessionsByComponent.TryGetValue(
                       audioComponentId,
                       out var session)
                   && session.IsDetected
                ? CreateQueueState(session, fullQueue)
                : null;
        }
    }

    /// <summary>
    /// Unlike the override getters, this does not require the session to be detected. It also does
    /// not move CurrentTrackIndex; the chosen track is only reported once the device requests or
    /// plays it.
    /// </summary>
    public bool TryGetNavigationTarget(
        string audioComponentId,
        ValsaNiaStreamNavigationDirection direction,
        out ValsaNiaStreamNavigationTarget? target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioComponentId);
        if (direction is not
            (ValsaNiaStreamNavigationDirection.Previous
             or ValsaNiaStreamNavigationDirection.Next))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        lock (_sync)
        {
            target = null;
            if (!_sessionsByComponent.TryGetValue(
                    audioComponentId,
                    out var session))
            {
                // False means no session exists, so the caller handles navigation itself.
                return false;
            }

            // The direction's integer value is added to the current index.
            var nextIndex = session.CurrentTrackIndex + (int)direction;
            if (nextIndex < 0 || nextIndex >= session.Tracks.Count)
            {
                // The request is intercepted. Returning handled=true still
                // leaves the session active rather than starting an upstream
                // source with the same renderer URL.
                return true;
            }

            var track = session.Tracks[nextIndex];
            target = new ValsaNiaStreamNavigationTarget(
                track.PlaybackUri,
                track.Title);
            return true;
        }
    }

    /// <summary>
    /// Builds the now-playing and queue snapshots under the lock, then publishes them. It does
    /// nothing if the session was cancelled or replaced, or is not detected.
    /// </summary>
    private void NotifySessionChanged(StreamSession session)
    {
        CurrentTrackInfo? nowPlaying;
        QueueState? queue;
        lock (_sync)
        {
            if (!_sessionsById.ContainsKey(session.SessionId)
                || !session.IsDetected)
            {
                return;
            }

            nowPlaying = CreateNowPlaying(session);
            queue = CreateQueueState(session, false);
        }

        // Fire and forget, so reporting methods do not wait for notification handlers.
        _ = NotifySessionChangedAsync(
            session.AudioComponentId,
            nowPlaying,
            queue);
    }

    private void NotifyStreamEnded(string audioComponentId)
    {
        // Task.Run keeps the notification from executing while the caller in ObserveDevicePlayback
        // still holds _sync.
        _ = Task.Run(() => notificationService.Notify(
            new ValsaNiaStreamPlaybackEndedNotification(audioComponentId)));
    }

    /// <summary>
    /// Awaits in sequence, so the queue notification always follows the now-playing one.
    /// </summary>
    private async Task NotifySessionChangedAsync(
        string audioComponentId,
        CurrentTrackInfo nowPlaying,
        QueueState queue)
    {
        await notificationService.Notify(
            new NowPlayingChangedNotification(audioComponentId, nowPlaying))
            .ConfigureAwait(false);
        await notificationService.Notify(
            new QueueChangedNotification(audioComponentId, queue))
            .ConfigureAwait(false);
    }

    private static CurrentTrackInfo CreateNowPlaying(StreamSession session)
    {
        // The current index is clamped so an out-of-range value still selects a real track.
        var track = session.Tracks[
            Math.Clamp(
                session.CurrentTrackIndex,
                0,
                session.Tracks.Count - 1)];
        return new CurrentTrackInfo(
            track.Title,
            "Local file",
            false,
            session.IsPlaying)
        {
            Source = "HiFi Control",
            SourceTransport = AudioSourceTransport.Network,
            PlaybackOrigin = PlaybackOrigin.ValsaNiaStream,
            Codec = Path.GetExtension(track.FilePath).TrimStart('.').ToUpperInvariant()
        };
    }

    private static QueueState CreateQueueState(StreamSession session, bool fullQueue)
    {
        // For 5 tracks with current index 1, a partial queue starts at 2 and holds tracks 2 to 4
        // at positions 1 to 3, while a full queue holds all five at positions 1 to 5. With current
        // index 4, a partial queue is empty.
        var firstIndex = fullQueue
            ? 0
            : Math.Min(
                session.CurrentTrackIndex + 1,
                session.Tracks.Count);
        var remainingTracks = session.Tracks
            .Skip(firstIndex)
            .Select((track, index) => new QueueTrackInfo
            {
                Position = index + 1,
                Title = track.Title,
                Artist = "Local file",
                Source = "HiFi Control",
                SourceName = "HiFi Control",
                IsUserQueued = true,
                // A stream track may legitimately appear more than once.
                QueueId = $"{session.SessionId:N}:{firstIndex + index}"
            })
            .ToArray();

        return new QueueState
        {
            Tracks = remainingTracks,
            TotalCount = remainingTracks.Length,
            CurrentTrackIndex = fullQueue ? session.CurrentTrackIndex : 0,
            IsReadOnly = true,
            RepeatMode = QueueRepeatMode.Off,
            IsShuffleEnabled = false
        };
    }

    /// <summary>
    /// Identifier matches come first: observed identifiers are tried in order and each is tested
    /// against tracks in list order. Title matching is the fallback, and -1 means no match.
    /// </summary>
    private static int FindTrackIndex(
        StreamSession session,
        ValsaNiaStreamPlaybackObservation observation)
    {
        foreach (var identifier in observation.ResourceIdentifiers.Where(
            value => !string.IsNullOrWhiteSpace(value)))
        {
            var observedIdentifiers = ExpandIdentifier(identifier)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < session.Tracks.Count; index++)
            {
                if (IdentifiersMatch(
                        session.Tracks[index].Identifiers,
                        observedIdentifiers))
                {
                    return index;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(observation.TrackTitle))
        {
            return -1;
        }

        // Both sides drop directory and extension, so an observed "Song.mp3" matches a track
        // registered as "/music/Song.flac".
        var observedTitle = NormalizeTitle(observation.TrackTitle);
        var currentIndex = Math.Clamp(
            session.CurrentTrackIndex,
            0,
            session.Tracks.Count - 1);
        // The current track is tried first, so with duplicate titles the session stays on its
        // current track rather than jumping to the first copy.
        if (string.Equals(
                session.Tracks[currentIndex].NormalizedTitle,
                observedTitle,
                StringComparison.OrdinalIgnoreCase))
        {
            return currentIndex;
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
        // False when the session was started without a playlist URI.
        if (session.PlaylistIdentifiers.Count == 0)
        {
            return false;
        }

        var observedIdentifiers = identifiers
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(value => ExpandIdentifier(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return IdentifiersMatch(
            session.PlaylistIdentifiers,
            observedIdentifiers);
    }

    private static bool IdentifiersMatch(
        IReadOnlySet<string> registeredIdentifiers,
        IReadOnlySet<string> observedIdentifiers)
    {
        // Besides case-insensitive equality, an observed value matches if it contains a registered
        // value of at least 8 characters. This one-way containment lets a longer observed URL
        // match. The length floor stops short registered values, such as an AbsolutePath of "/",
        // from matching almost anything.
        return observedIdentifiers.Any(observed => registeredIdentifiers.Any(
            registered => string.Equals(
                              observed,
                              registered,
                              StringComparison.OrdinalIgnoreCase)
                          || (registered.Length >= 8
                              && observed.Contains(
                                  registered,
                                  StringComparison.OrdinalIgnoreCase))));
    }

    private static HashSet<string> CreateIdentifiers(Uri uri) =>
        ExpandIdentifier(uri.AbsoluteUri)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A lazy expansion that runs at most three passes. Each pass yields the current string and, if
    /// it parses as an absolute URI, its AbsoluteUri and AbsolutePath. It then percent-decodes the
    /// string and stops as soon as decoding changes nothing. Doubly encoded "%2520" thus also
    /// yields its "%20" and decoded forms. Duplicates are expected, since callers fold the results
    /// into sets.
    /// </summary>
    private static IEnumerable<string> ExpandIdentifier(string value)
    {
        var current = value.Trim();
        if (current.Length == 0)
        {
            yield break;
        }

        for (var pass = 0; pass < 3; pass++)
        {
            yield return current;

            if (Uri.TryCreate(
                    current,
                    UriKind.Absolute,
                    out var uri))
            {
                yield return uri.AbsoluteUri;
                yield return uri.AbsolutePath;
            }

            string unescaped;
            try
            {
                unescaped = Uri.UnescapeDataString(current);
            }
            catch (UriFormatException)
            {
                yield break;
            }

            if (string.Equals(unescaped, current, StringComparison.Ordinal))
            {
                yield break;
            }
            current = unescaped;
        }
    }

    private static string NormalizeTitle(string title)
    {
        return Path.GetFileNameWithoutExtension(title.Trim());
    }

    /// <summary>
    /// Shared by the acceptance of transient URL-stream identifiers and by the ending of a session
    /// on a conclusive unmatched report.
    /// </summary>
    private static readonly TimeSpan DeviceTransitionGracePeriod =
        TimeSpan.FromSeconds(10);

    /// <summary>
    /// A new session starts undetected, playing, at track 0, with its start time taken at
    /// construction for the grace-period checks.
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
            Tracks = tracks.Select(track => new StreamTrack(track)).ToList();
            // An empty set here makes MatchesPlaylist always false for this session.
            PlaylistIdentifiers = playlistUri is null
                ? []
                : CreateIdentifiers(playlistUri);
        }

        public Guid SessionId { get; }
        public string AudioComponentId { get; }
        public List<StreamTrack> Tracks { get; }
        public HashSet<string> PlaylistIdentifiers { get; }
        public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
        public int CurrentTrackIndex { get; set; }
        public bool IsDetected { get; set; }
        public bool IsPlaying { get; set; } = true;
    }

    private sealed class StreamTrack
    {
        /// <summary>
        /// Matching uses identifiers from StreamUri, while navigation targets PlaybackUri, which
        /// falls back to StreamUri when no playback URI is registered.
        /// </summary>
        public StreamTrack(ValsaNiaStreamTrackRegistration registration)
        {
            FilePath = registration.FilePath;
            Title = Path.GetFileNameWithoutExtension(registration.FilePath);
            NormalizedTitle = NormalizeTitle(Title);
            Identifiers = CreateIdentifiers(registration.StreamUri);
            PlaybackUri = registration.PlaybackUri ?? registration.StreamUri;
        }

        public string FilePath { get; }
        public string Title { get; }
        public string NormalizedTitle { get; }
        public HashSet<string> Identifiers { get; }
        public Uri PlaybackUri { get; }
    }
}
