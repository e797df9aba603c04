/*
 * Exposes input selection for an amplifier component through three backends, tried in order of
 * preference: physical inputs browsed through HeosClient, the AVR control session once a probe has
 * succeeded, and plain music sources as the last fallback. GetInputSources, GetActiveInputSourceId
 * and SetActiveInputSourceById each walk these paths in that order, and SetActiveInputSourceById
 * checks for physical-input ids before anything else. _stateLock guards the cached sources, the
 * physical-input id set and the last published id, while _probeLock guards the single in-flight
 * AVR probe and its retry deadline. Connect hooks AVR state events and this player's now-playing
 * events and starts a probe and a source fetch without awaiting them. Disconnect reverses all of
 * that and clears the cached state.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosClient;
using ValsaNia.HeosClient.Avr;
using ValsaNia.HeosClient.Events;
using ValsaNia.HeosClient.Models;
using ValsaNia.Contracts.Features;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

public class HeosInputSelectionCapability : IInputSelectionCapability, IHeosAudioComponentCapability
{
    private readonly HeosAudioComponent _heosAudioComponent;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Source id that is browsed to list physical inputs. Each playable child with a MediaId
    /// becomes one input, and that MediaId is its id.
    /// </summary>
    private const long HeosPhysicalInputsSourceId = 1027;
    /// <summary>
    /// Minimum wait after a probe that got no token before EnsureAvrInputControlAvailableAsync will
    /// start another. A probe that fails at time T blocks new probes until T plus 5 s.
    /// </summary>
    private static readonly TimeSpan ProbeRetryDelay = TimeSpan.FromSeconds(5);
    private readonly object _probeLock = new();
    private readonly object _stateLock = new();
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// While this task is unfinished, every caller of EnsureAvrInputControlAvailableAsync gets it
    /// back, so at most one probe runs at a time.
    /// </summary>
    private Task<bool>? _probeTask;
    /// <summary>
    /// MinValue means there is no waiting period and a probe may start at once.
    /// </summary>
    private DateTimeOffset _retryProbeAfterUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Last id passed to PublishInputStateIfChangedAsync. It usually holds a mapped input id, not a
    /// raw AVR token. Null means nothing has been published yet, or an invalidation cleared it.
    /// </summary>
    private string? _cachedInputSourceToken;
    /// <summary>
    /// Tracks the id seen on the HeosClient now-playing and stream paths. It is kept apart from
    /// _cachedInputSourceToken and is updated outside _stateLock.
    /// </summary>
    private string _currentInputSourceId = string.Empty;
    private AmpSource[] _cachedSources = [];
    /// <summary>
    /// Ids from the last physical-input enumeration, compared case-insensitively. GetInputSources
    /// replaces the set whole, and clears it when another backend supplies the sources.
    /// </summary>
    private HashSet<string> _heosPhysicalInputIds = new(StringComparer.OrdinalIgnoreCase);
    private IDisposable? _nowPlayingChangedSubscription;

    /// <summary>
    /// Becomes true only when ProbeAsync gets a token. Disconnect resets it.
    /// </summary>
    public bool IsAvrControlAvailable { get; private set; }

    public string AudioComponentId => _heosAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public HeosInputSelectionCapability(HeosAudioComponent heosAudioComponent, INotificationService notificationService)
    {
        _heosAudioComponent = heosAudioComponent;
        _notificationService = notificationService;
    }

    public async Task<AmpSource[]> GetInputSources()
    {
        // Physical inputs take priority. An empty result, whether from no client, no children or
        // an exception, falls through to the AVR catalogue.
        var physicalInputs = await GetHeosPhysicalInputSourcesAsync().ConfigureAwait(false);
        if (physicalInputs.Length > 0)
        {
            string? cachedInputToken;
            lock (_stateLock)
            {
                _cachedSources = physicalInputs;
                _heosPhysicalInputIds = physicalInputs
                    .Select(source => source.Id)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The token is copied under the lock so that the awaited notification below runs
                // outside it.
                cachedInputToken = _cachedInputSourceToken;
            }

            if (cachedInputToken is not null)
            {
                // Re-maps the last published id against the fresh ids. For example, "CD" published
                // before inputs were known becomes "inputs/cd" once that id is listed, which
                // triggers a new notification.
                await PublishInputStateIfChangedAsync(MapAvrTokenToHeosInputId(cachedInputToken, physicalInputs.Select(source => source.Id).ToArray())).ConfigureAwait(false);
            }

            return physicalInputs;
        }

        var controlAvailable = IsAvrControlAvailable;
        if (!controlAvailable)
        {
            // Starts a probe only when control is not already known to be available. The call may
            // hand back a probe that another caller already started.
            controlAvailable = await EnsureAvrInputControlAvailableAsync().ConfigureAwait(false);
        }

        if (controlAvailable)
        {
            // Builds the list from the static catalogue, with no image and transport Unknown for
            // every entry.
            var denonSources = DenonAvrInputCatalog.Entries
                .Select(entry => new AmpSource(entry.SourceId, entry.Label, null, AudioSourceTransport.Unknown))
                .ToArray();
            lock (_stateLock)
            {
                _cachedSources = denonSources;
                // Clearing the set means later ids without the "inputs/" prefix route to the AVR
                // session instead of PlayInputAsync.
                _heosPhysicalInputIds.Clear();
            }

            return denonSources;
        }

        if (_heosAudioComponent.HeosClient is null)
            return [];

        try
        {
            // A null result becomes an empty list. Null items are dropped below, and an image Uri
            // is built only when ImageUrl is non-empty.
            var sources = await _heosAudioComponent.HeosClient.GetMusicSourcesAsync().WithErrorHandling(_heosAudioComponent).ConfigureAwait(false) ?? [];
            var heosSources = sources
                .Where(source => source is not null)
                .Select(source => new AmpSource(
                    source.SourceId.ToString(),
                    source.Name,
                    !string.IsNullOrEmpty(source.ImageUrl) ? new Uri(source.ImageUrl!, UriKind.RelativeOrAbsolute) : null,
                    HeosSourceMetadata.GetTransport(source.SourceId)))
                .Where(s => !string.IsNullOrWhiteSpace(s.Id))
                .ToArray();
            lock (_stateLock)
            {
                _cachedSources = heosSources;
                _heosPhysicalInputIds.Clear();
            }

            return heosSources;
        }
        catch
        {
            // Any failure on this last path yields an empty list instead of throwing.
            return [];
        }
    }

    public async Task<string> GetActiveInputSourceId()
    {
        var avrControlAvailable = IsAvrControlAvailable;
        if (!avrControlAvailable)
        {
            avrControlAvailable = await EnsureAvrInputControlAvailableAsync().ConfigureAwait(false);
        }

        if (avrControlAvailable)
        {
            // With no live session, the method falls back to the last published id, or an empty
            // string.
            if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
            {
                return _cachedInputSourceToken ?? string.Empty;
            }

            // The client's cached token is preferred, and the receiver is queried only when there
            // is none.
            var token = avrClient.CachedInputSourceToken
                ?? await avrClient.QueryInputSourceAsync().ConfigureAwait(false);
            // A reply that arrives after the session was replaced (a different generation) is
            // thrown away, as is a null token.
            if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || token is null)
            {
                return _cachedInputSourceToken ?? string.Empty;
            }

            // Maps and publishes the token before returning it. For example, "CD" with available
            // ids ["inputs/cd"] returns "inputs/cd", and listeners are notified if the value
            // changed.
            var inputSourceId = MapAvrTokenToHeosInputId(token, GetHeosPhysicalInputIds());
            await PublishInputStateIfChangedAsync(inputSourceId).ConfigureAwait(false);
            return inputSourceId;
        }

        if (_heosAudioComponent.HeosClient is null)
            return string.Empty;

        try
        {
            var nowPlaying = await _heosAudioComponent.HeosClient.GetNowPlayingMediaAsync(_heosAudioComponent.PlayerId)
                .WithErrorHandling(_heosAudioComponent)
                .ConfigureAwait(false);
            // A null now-playing keeps the previous id, and exceptions also return the last known
            // id.
            if (nowPlaying != null)
            {
                _currentInputSourceId = nowPlaying.SourceId?.ToString() ?? string.Empty;
            }
            return _currentInputSourceId;
        }
        catch
        {
            return _currentInputSourceId;
        }
    }

    public async Task<OperationResult> SetActiveInputSourceById(string inputId)
    {
        // Ids starting with "inputs/" or listed in the enumerated set always go through
        // PlayInputAsync, even when AVR control is available.
        if (IsHeosPhysicalInputId(inputId))
        {
            if (_heosAudioComponent.HeosClient is null)
            {
                return OperationResult.Failure("The HEOS control connection is unavailable.");
            }

            var selected = await _heosAudioComponent.HeosClient.PlayInputAsync(_heosAudioComponent.PlayerId, inputId)
                .WithErrorHandling(_heosAudioComponent)
                .ConfigureAwait(false);
            if (!selected)
            {
                _heosAudioComponent.Logger.LogWarning(
                    "HEOS did not confirm requested physical input for {ComponentId} at {Hostname}: requestedInput={RequestedInput}",
                    _heosAudioComponent.Id,
                    _heosAudioComponent.Hostname,
                    inputId);
                return OperationResult.Failure("The receiver did not confirm the requested input source.");
            }

            // On success the id is both recorded in _currentInputSourceId and published.
            _currentInputSourceId = inputId;
            await PublishInputStateIfChangedAsync(inputId).ConfigureAwait(false);
            return OperationResult.Success();
        }

        var avrControlAvailable = IsAvrControlAvailable;
        if (!avrControlAvailable)
        {
            avrControlAvailable = await EnsureAvrInputControlAvailableAsync().ConfigureAwait(false);
        }

        if (avrControlAvailable)
        {
            if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
            {
                return OperationResult.Failure("The AVR control connection is unavailable.");
            }

            // The input id is passed to the AVR unchanged as its source token.
            var selected = await avrClient.SetActiveInputSourceAsync(inputId).ConfigureAwait(false);
            // A session that changed during the call counts as a failure, just like an unconfirmed
            // selection.
            if (!_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation) || !selected)
            {
                _heosAudioComponent.Logger.LogWarning(
                    "Denon/Marantz IP control did not confirm requested input source for {ComponentId} at {Hostname}: requestedToken={RequestedToken}",
                    _heosAudioComponent.Id,
                    _heosAudioComponent.Hostname,
                    inputId);
                return OperationResult.Failure("The receiver did not confirm the requested input source.");
            }

            // Publishes the requested id as given, without mapping it.
            await PublishInputStateIfChangedAsync(inputId).ConfigureAwait(false);
            return OperationResult.Success();
        }

        if (_heosAudioComponent.HeosClient is null)
            return OperationResult.Failure("Not connected to the device.");

        try
        {
            // The previous id is captured before any change so the notification can report the old
            // and new values.
            var oldInputId = _currentInputSourceId;

            // The fallback path needs numeric source ids, so a non-numeric id fails here.
            if (!long.TryParse(inputId, out var heosSourceId))
                return OperationResult.Failure("The requested input source id is invalid.");

            var items = await _heosAudioComponent.HeosClient.BrowseAsync(heosSourceId)
                .WithErrorHandling(_heosAudioComponent)
                .ConfigureAwait(false);
            var playable = items?.FirstOrDefault(item => item.Playable);

            // When nothing at the top level is playable, the items may be per-player sub-sources.
            // The one for this player is picked and browsed instead.
            if (playable == null && items != null)
            {
                var subSource = await ResolveOwnAggregateSubSourceAsync(items).ConfigureAwait(false);
                if (subSource?.SourceId is long subSourceId)
                {
                    var subItems = await _heosAudioComponent.HeosClient.BrowseAsync(subSourceId)
                        .WithErrorHandling(_heosAudioComponent)
                        .ConfigureAwait(false);
                    playable = subItems?.FirstOrDefault(item => item.Playable);
                    if (playable != null)
                    {
                        // Playback then uses the sub-source id, while the notification still
                        // reports the originally requested inputId.
                        heosSourceId = subSourceId;
                    }
                }
            }

            if (playable == null)
                return OperationResult.Failure("No playable content was found for the requested source.");

            var result = await _heosAudioComponent.HeosClient.PlayStreamAsync(
                    _heosAudioComponent.PlayerId,
                    heosSourceId,
                    playable.ContainerId,
                    playable.MediaId,
                    playable.Name)
                .WithErrorHandling(_heosAudioComponent)
                .ConfigureAwait(false);

            // Notifies directly rather than through PublishInputStateIfChangedAsync, so
            // _cachedInputSourceToken is left as it was.
            if (result)
            {
                _currentInputSourceId = inputId;
                await _notificationService.Notify(new InputSelectionChangedNotification(AudioComponentId, oldInputId, inputId));
                return OperationResult.Success();
            }

            return OperationResult.Failure("The device did not confirm the requested source.");
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure result that carries the exception message.
            return OperationResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Returns playable children of the physical-inputs source. If there are none, it tries the
    /// matching sub-source, and returns an empty array on any failure.
    /// </summary>
    private async Task<AmpSource[]> GetHeosPhysicalInputSourcesAsync()
    {
        if (_heosAudioComponent.HeosClient is null)
            return [];

        try
        {
            var physicalInputs = await _heosAudioComponent.HeosClient.BrowseAsync(HeosPhysicalInputsSourceId)
                .WithErrorHandling(_heosAudioComponent)
                .ConfigureAwait(false);
            if (physicalInputs is null)
            {
                return [];
            }

            var inputs = CreateHeosPhysicalInputSources(physicalInputs);
            if (inputs.Length > 0)
            {
                return inputs;
            }

            // The pattern matches only when a sub-source was resolved and its SourceId is
            // non-null.
            if (await ResolveOwnAggregateSubSourceAsync(physicalInputs).ConfigureAwait(false) is { SourceId: { } subSourceId })
            {
                var subSourceInputs = await _heosAudioComponent.HeosClient.BrowseAsync(subSourceId)
                    .WithErrorHandling(_heosAudioComponent)
                    .ConfigureAwait(false);
                return subSourceInputs is null ? [] : CreateHeosPhysicalInputSources(subSourceInputs);
            }

            return [];
        }
        catch (Exception ex)
        {
            // Failure is logged only at debug level, and the empty result lets GetInputSources
            // move on to the next backend.
            _heosAudioComponent.Logger.LogDebug(
                ex,
                "Could not enumerate HEOS physical inputs for {ComponentId} at {Hostname}; falling back to the Denon/Marantz SI catalogue",
                _heosAudioComponent.Id,
                _heosAudioComponent.Hostname);
            return [];
        }
    }

    /// <summary>
    /// Keeps playable items with a non-blank MediaId and removes case-insensitive duplicates,
    /// keeping the first. "inputs/CD" followed by "inputs/cd" yields one source that has the first
    /// item's name.
    /// </summary>
    internal static AmpSource[] CreateHeosPhysicalInputSources(IEnumerable<HeosMediaItem> items)
    {
        return items
            .Where(item => item.Playable && !string.IsNullOrWhiteSpace(item.MediaId))
            .GroupBy(item => item.MediaId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(item => new AmpSource(item.MediaId, item.Name, null))
            .ToArray();
    }

    /// <summary>
    /// An exact case-insensitive match on the untrimmed token wins and returns the available id's
    /// own casing. Otherwise the token is trimmed and upper-cased, and its candidates are checked
    /// in order, so the first one available is returned. If nothing matches, the token comes back
    /// unchanged. For example, "aux1 " with ["inputs/aux_in_1"] gives "inputs/aux_in_1", and "HDMI"
    /// with no ids available gives "HDMI".
    /// </summary>
    internal static string MapAvrTokenToHeosInputId(string avrToken, IReadOnlyCollection<string> availableInputIds)
    {
        if (availableInputIds.Contains(avrToken, StringComparer.OrdinalIgnoreCase))
        {
            return availableInputIds.First(id => string.Equals(id, avrToken, StringComparison.OrdinalIgnoreCase));
        }

        var direct = avrToken.Trim().ToUpperInvariant() switch
        {
            "PHONO" => new[] { "inputs/phono" },
            "CD" => new[] { "inputs/cd" },
            "TUNER" => new[] { "inputs/tuner", "inputs/hdradio" },
            "DVD" => new[] { "inputs/dvd" },
            "BD" or "BLURAY" => new[] { "inputs/bluray" },
            "TV" or "TV AUDIO" => new[] { "inputs/tvaudio" },
            "SAT/CBL" or "CBL/SAT" => new[] { "inputs/cable_sat" },
            "MPLAY" => new[] { "inputs/mediaplayer" },
            "GAME" => new[] { "inputs/game" },
            "AUX1" => new[] { "inputs/aux1", "inputs/aux_in_1" },
            "AUX2" => new[] { "inputs/aux2", "inputs/aux_in_2" },
            "AUX3" => new[] { "inputs/aux3", "inputs/aux_in_3" },
            "AUX4" => new[] { "inputs/aux4", "inputs/aux_in_4" },
            "HDMI" => new[] { "inputs/hdmi_arc_1", "inputs/hdmi_in_1" },
            "COAXIAL" => new[] { "inputs/coax_in_1", "inputs/coax_in_2" },
            "OPTICAL" => new[] { "inputs/optical_in_1", "inputs/optical_in_2" },
            "LINE1" or "ANALOGIN" or "LINE" => new[] { "inputs/line_in_1", "inputs/analog_in_1" },
            "LINE2" or "ANALOGIN2" => new[] { "inputs/line_in_2", "inputs/analog_in_2" },
            "RECORDER" => new[] { "inputs/recorder_in_1" },
            _ => Array.Empty<string>()
        };

        return direct.FirstOrDefault(candidate => availableInputIds.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            ?? avrToken;
    }

    private bool IsHeosPhysicalInputId(string inputId)
    {
        // Any id with this prefix counts as a physical input, even if it was never enumerated.
        if (inputId.StartsWith("inputs/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        lock (_stateLock)
        {
            return _heosPhysicalInputIds.Contains(inputId);
        }
    }

    private string[] GetHeosPhysicalInputIds()
    {
        lock (_stateLock)
        {
            // Returns a copy so callers can iterate it without holding the lock.
            return _heosPhysicalInputIds.ToArray();
        }
    }

    /// <summary>
    /// Zero candidates return null and a single candidate is returned without a lookup. With
    /// several, the one whose Name matches the player's name case-insensitively is returned, or
    /// null when the player info or name is missing or nothing matches.
    /// </summary>
    private async Task<HeosMediaItem?> ResolveOwnAggregateSubSourceAsync(IReadOnlyList<HeosMediaItem> subSources)
    {
        var candidates = subSources.Where(s => s.SourceId.HasValue).ToList();
        if (candidates.Count <= 1)
            return candidates.Count == 1 ? candidates[0] : null;

        if (_heosAudioComponent.HeosClient is null)
            return null;

        var playerInfo = await _heosAudioComponent.HeosClient.GetPlayerInfoAsync(_heosAudioComponent.PlayerId)
            .WithErrorHandling(_heosAudioComponent)
            .ConfigureAwait(false);
        if (playerInfo is null || string.IsNullOrEmpty(playerInfo.Name))
            return null;

        return candidates.FirstOrDefault(s => string.Equals(s.Name, playerInfo.Name, StringComparison.OrdinalIgnoreCase));
    }

    public void Connect()
    {
        // Removing before adding keeps repeated Connect calls from attaching the handler twice.
        _heosAudioComponent.AvrStateChanged -= OnAvrStateChanged;
        _heosAudioComponent.AvrStateChanged += OnAvrStateChanged;

        // Both tasks are fire-and-forget, so nothing here awaits them or observes their results.
        _ = EnsureAvrInputControlAvailableAsync();
        _ = GetInputSources();

        if (_heosAudioComponent.HeosClient is not null)
        {
            // Only this player's now-playing events are handled. A second Connect disposes the
            // previous subscription first.
            _nowPlayingChangedSubscription?.Dispose();
            _nowPlayingChangedSubscription = _heosAudioComponent.HeosClient
                .Events
                .OfType<PlayerNowPlayingChangedEvent>()
                .Where(e => e.PlayerId == _heosAudioComponent.PlayerId)
                .Subscribe(OnNowPlayingChangedEvent);
        }
    }

    public void Disconnect()
    {
        _heosAudioComponent.AvrStateChanged -= OnAvrStateChanged;

        _nowPlayingChangedSubscription?.Dispose();
        _nowPlayingChangedSubscription = null;

        lock (_probeLock)
        {
            // Cancelling makes a running ProbeAsync return false once its query finishes, without
            // setting IsAvrControlAvailable.
            _probeCts?.Cancel();
            _probeCts?.Dispose();
            _probeCts = null;
            _probeTask = null;
            // Resetting the deadline lets the next Connect probe immediately.
            _retryProbeAfterUtc = DateTimeOffset.MinValue;
        }

        IsAvrControlAvailable = false;

        lock (_stateLock)
        {
            _cachedInputSourceToken = null;
            _cachedSources = [];
            _heosPhysicalInputIds.Clear();
        }

        _currentInputSourceId = string.Empty;
    }

    private void OnNowPlayingChangedEvent(PlayerNowPlayingChangedEvent e)
    {
        // The event's contents are ignored. The now-playing state is fetched again asynchronously,
        // and the task is not awaited.
        _ = OnNowPlayingChangedAsync();
    }

    private async Task OnNowPlayingChangedAsync()
    {
        if (_heosAudioComponent.HeosClient is null)
            return;

        var nowPlaying = await _heosAudioComponent.HeosClient.GetNowPlayingMediaAsync(_heosAudioComponent.PlayerId)
            .WithErrorHandling(_heosAudioComponent)
            .ConfigureAwait(false);
        if (nowPlaying is null)
        {
            return;
        }

        var mediaId = nowPlaying.MediaId;
        // A media id that is a physical input takes precedence and is published through the
        // deduplicating path.
        if (!string.IsNullOrEmpty(mediaId) && IsHeosPhysicalInputId(mediaId))
        {
            _currentInputSourceId = mediaId;
            await PublishInputStateIfChangedAsync(mediaId).ConfigureAwait(false);
            return;
        }

        // While AVR control is available, non-physical source ids from now-playing are ignored,
        // and input state comes from AVR events instead.
        if (IsAvrControlAvailable)
        {
            return;
        }

        var inputId = nowPlaying.SourceId?.ToString() ?? string.Empty;
        var oldInputId = _currentInputSourceId;
        // Notifies only when the source id actually changed, comparing it with
        // _currentInputSourceId rather than the published id.
        if (inputId == oldInputId)
            return;

        _currentInputSourceId = inputId;
        await _notificationService.Notify(new InputSelectionChangedNotification(AudioComponentId, oldInputId, inputId));
    }

    /// <summary>
    /// Returns false at once when the component says not to try AVR control or its lifecycle is
    /// inactive. Otherwise it returns true when already available, the in-flight probe when one is
    /// running, false inside the retry window or without a session, and otherwise a newly started
    /// probe. Every branch after the first is decided under _probeLock, so two callers cannot start
    /// two probes.
    /// </summary>
    internal Task<bool> EnsureAvrInputControlAvailableAsync()
    {
        if (!_heosAudioComponent.ShouldAttemptAvrControl || !_heosAudioComponent.IsAvrControlLifecycleActive)
        {
            return Task.FromResult(false);
        }

        lock (_probeLock)
        {
            if (IsAvrControlAvailable)
            {
                return Task.FromResult(true);
            }

            if (_probeTask is { IsCompleted: false })
            {
                return _probeTask;
            }

            if (DateTimeOffset.UtcNow < _retryProbeAfterUtc)
            {
                return Task.FromResult(false);
            }

            if (!_heosAudioComponent.TryGetAvrControlSession(out var avrClient, out var generation))
            {
                return Task.FromResult(false);
            }

            // The old source is disposed only after the in-flight check above, which returns
            // instead whenever its probe is still running.
            _probeCts?.Dispose();
            _probeCts = new CancellationTokenSource();
            _probeTask = ProbeAsync(avrClient, generation, _probeCts.Token);
            return _probeTask;
        }
    }

    /// <summary>
    /// Queries the current input once. The result is discarded if the probe was cancelled or the
    /// session changed. A null token opens the retry window, and a token marks control available
    /// and publishes the mapped id.
    /// </summary>
    private async Task<bool> ProbeAsync(DenonAvrControlClient avrClient, long generation, CancellationToken cancellationToken)
    {
        _heosAudioComponent.Logger.LogDebug(
            "Probing Denon/Marantz input-source control for {ComponentId} at {Hostname}:23 with SI?",
            _heosAudioComponent.Id,
            _heosAudioComponent.Hostname);

        var token = await avrClient.QueryInputSourceAsync(cancellationToken).ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested || !_heosAudioComponent.IsCurrentAvrControlSession(avrClient, generation))
        {
            return false;
        }

        if (token is null)
        {
            lock (_probeLock)
            {
                _retryProbeAfterUtc = DateTimeOffset.UtcNow + ProbeRetryDelay;
            }

            _heosAudioComponent.Logger.LogDebug(
                "Denon/Marantz input-source control probe failed for {ComponentId} at {Hostname}:23; a later request may retry the probe",
                _heosAudioComponent.Id,
                _heosAudioComponent.Hostname);
            return false;
        }

        // Availability is set before publishing, so OnAvrStateChanged accepts events from this
        // point on.
        IsAvrControlAvailable = true;

        lock (_probeLock)
        {
            _retryProbeAfterUtc = DateTimeOffset.MinValue;
        }

        _heosAudioComponent.Logger.LogInformation(
            "Denon/Marantz input-source control available for {ComponentId} at {Hostname}:23; reportedToken={InputToken}",
            _heosAudioComponent.Id,
            _heosAudioComponent.Hostname,
            token);

        await PublishInputStateIfChangedAsync(MapAvrTokenToHeosInputId(token, GetHeosPhysicalInputIds())).ConfigureAwait(false);
        return true;
    }

    private void OnAvrStateChanged(object? sender, DenonAvrStateChangedEventArgs args)
    {
        // Events are handled only once control is available and only when they come from the
        // current client.
        if (!IsAvrControlAvailable || !_heosAudioComponent.IsCurrentAvrControlClient(sender))
        {
            return;
        }

        if (!args.ChangedFields.HasFlag(DenonAvrStateFields.InputSource))
        {
            return;
        }

        // Invalidation clears the published id, so the next publish notifies even for the same
        // value. "inputs/cd", then an invalidation, then "CD" again notifies with an empty
        // previous id.
        if (args.IsInvalidation)
        {
            lock (_stateLock)
            {
                _cachedInputSourceToken = null;
            }

            return;
        }

        if (args.InputSourceToken is not null)
        {
            _ = PublishInputStateIfChangedAsync(MapAvrTokenToHeosInputId(args.InputSourceToken, GetHeosPhysicalInputIds()));
        }
    }

    /// <summary>
    /// The compare-and-set runs under _stateLock with an ordinal, case-sensitive comparison, and
    /// the notification is awaited outside the lock. A null previous id is reported as an empty
    /// string.
    /// </summary>
    private async Task PublishInputStateIfChangedAsync(string inputToken)
    {
        string? previousInputId;

        lock (_stateLock)
        {
            if (_cachedInputSourceToken == inputToken)
            {
                return;
            }

            previousInputId = _cachedInputSourceToken;
            _cachedInputSourceToken = inputToken;
        }

        await _notificationService.Notify(new InputSelectionChangedNotification(AudioComponentId, previousInputId ?? string.Empty, inputToken))
            .ConfigureAwait(false);
    }
}
