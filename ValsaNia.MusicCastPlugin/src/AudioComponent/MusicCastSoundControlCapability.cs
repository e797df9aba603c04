/*
 * Tracks a MusicCast device's sound controls per connection. Connect creates a Connection, listens
 * for main and system status events, and starts a loop that rereads the controls after each event
 * or after a delay, which is five seconds in the public constructor. Reads and writes share a
 * one-slot semaphore so device calls never overlap. A result is only published while its
 * connection is still the current one. A changed control list raises a notification, and
 * Disconnect cancels the connection's token, which ends the loop.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastClient.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Reactive.Linq;
using System.Threading.Channels;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

public sealed class MusicCastSoundControlCapability : ISoundControlCapability, IMusicCastAudioComponentCapability
{
    private readonly IAudioComponent _component;
    private readonly Func<MusicCast> _client;
    private readonly INotificationService _notifications;
    private readonly Func<CancellationToken, Task> _monitorDelay;
    private readonly ILogger _logger;
    private readonly MusicCastFailureLogger _failures;
    /// <summary>
    /// This gate serializes every device read and write, including calls that belong to different
    /// connections.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Connection _connection;
    /// <summary>
    /// Set to a connection whose latest read found at least one control, and cleared after a failed
    /// read, an empty read, or Disconnect.
    /// </summary>
    private Connection _availableConnection;

    public MusicCastSoundControlCapability(
        MusicCastAudioComponent component,
        INotificationService notifications)
        : this(component, () => component.MusicCastClient, notifications, token => Task.Delay(TimeSpan.FromSeconds(5), token), component.Logger)
    {
    }

    internal MusicCastSoundControlCapability(
        IAudioComponent component,
        Func<MusicCast> client,
        INotificationService notifications,
        Func<CancellationToken, Task> monitorDelay,
        ILogger logger = null)
    {
        _component = component;
        _client = client;
        _notifications = notifications;
        _monitorDelay = monitorDelay;
        _logger = logger ?? NullLogger.Instance;
        _failures = new(_logger);
    }

    public string AudioComponentId => _component.Id;
    public AudioComponentType ComponentType => AudioComponentType.Amplifier;
    /// <summary>
    /// The capability is enabled only when the current connection is the one whose latest read
    /// returned controls.
    /// </summary>
    public bool CapabilityEnabled => _connection is { } connection && connection == _availableConnection;
    internal Task Monitoring => _connection?.Monitoring ?? Task.CompletedTask;

    public void Connect()
    {
        // Disconnecting first means at most one connection and one monitoring loop are live at a
        // time.
        Disconnect();
        var music = _client();
        if (music is null)
        {
            return;
        }

        var source = new CancellationTokenSource();
        var connection = new Connection(new(music), source, source.Token);
        _connection = connection;
        // The event handler only signals the channel. Because the channel holds one item and drops
        // writes when full, a burst of events collapses into a single pending reread.
        connection.Subscription = music.Events
            .Where(e => e.MainStatusUpdated || e.SystemStatusUpdated)
            .Subscribe(_ => connection.Updates.Writer.TryWrite(true));
        connection.Monitoring = Monitor(connection);
    }

    public void Disconnect()
    {
        // Exchange hands the old connection to exactly one caller, so it is cancelled only once.
        var connection = Interlocked.Exchange(ref _connection, null);
        connection?.Subscription?.Dispose();
        connection?.Source.Cancel();
        _availableConnection = null;
    }

    public Task<IReadOnlyList<SoundControl>> GetSoundControls(CancellationToken cancellationToken = default) =>
        _connection is { } connection ? Read(connection, cancellationToken, false) : Task.FromResult<IReadOnlyList<SoundControl>>([]);

    private async Task<IReadOnlyList<SoundControl>> Read(Connection connection, CancellationToken cancellationToken, bool publish)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var controls = await connection.Client.GetControls(linked.Token).ConfigureAwait(false);
            // This catches a cancellation that happens after the device call has already finished.
            linked.Token.ThrowIfCancellationRequested();
            // A reconnect happened while this read was running, so its result is discarded.
            if (_connection != connection)
            {
                return [];
            }
            // The flag is sticky. Once any read has found controls, later failures are rethrown to
            // callers instead of being turned into an empty list.
            connection.HasSupportedControls |= controls.Count > 0;
            _availableConnection = controls.Count > 0 ? connection : null;
            if (publish)
            {
                Publish(connection, controls);
            }
            return controls;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Clearing the cached list makes the next successful read publish, even if its
            // controls are identical.
            connection.PublishedControls = null;
            // CompareExchange clears availability only if it still points at this connection, so a
            // newer connection's state is kept.
            Interlocked.CompareExchange(ref _availableConnection, null, connection);
            // Monitoring reads always rethrow so the loop can log them.
            if (!publish && !connection.HasSupportedControls)
            {
                // Optional device capability; the device may not expose these controls.
                return [];
            }
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetSoundControlValue(string controlId, double value, CancellationToken cancellationToken = default)
    {
        var connection = _connection ?? throw new InvalidOperationException("The MusicCast device is disconnected.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // The client returns the updated control list, which is published only if the
            // connection is still current.
            var controls = await connection.Client.SetValue(controlId, value, linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            if (_connection == connection)
            {
                Publish(connection, controls);
            }
        }
        catch
        {
            connection.PublishedControls = null;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetSoundControlChoice(string controlId, string optionId, CancellationToken cancellationToken = default)
    {
        var connection = _connection ?? throw new InvalidOperationException("The MusicCast device is disconnected.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var controls = await connection.Client.SetChoice(controlId, optionId, linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            if (_connection == connection)
            {
                Publish(connection, controls);
            }
        }
        catch
        {
            connection.PublishedControls = null;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Publish(Connection connection, IReadOnlyList<SoundControl> controls)
    {
        var old = connection.PublishedControls;
        // Records are compared with Options nulled out, and Options are compared separately item
        // by item, with null treated as empty. A reread that returns the same controls therefore
        // raises no notification.
        if (old is not null && old.Count == controls.Count &&
            old.Zip(controls).All(pair =>
                pair.First with { Options = null } == pair.Second with { Options = null } &&
                (pair.First.Options ?? []).SequenceEqual(pair.Second.Options ?? [])))
        {
            return;
        }

        connection.PublishedControls = controls;
        // The notification is not awaited, because Notify catches its own failures.
        _ = Notify(connection);
    }

    private async Task Notify(Connection connection)
    {
        // Skips the notification for a connection that has been replaced or cancelled.
        if (_connection != connection || connection.Token.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await _notifications.Notify(new SoundControlsChangedNotification(_component, ComponentType))
                .ConfigureAwait(false);
            _failures.Reset("Notify");
        }
        catch (Exception exception)
        {
            _failures.Report("Notify", exception, LogLevel.Warning,
                "Could not publish MusicCast sound controls for {AudioComponentId}", AudioComponentId);
        }
    }

    private async Task Monitor(Connection connection)
    {
        // Only the first failure in a run is logged; a successful read resets the flag.
        var failed = false;
        try
        {
            while (true)
            {
                try
                {
                    await Read(connection, connection.Token, true).ConfigureAwait(false);
                    failed = false;
                }
                catch (OperationCanceledException) when (connection.Token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    if (!failed)
                    {
                        // Optional MusicCast capability; do not mark the main component disconnected.
                        _logger.LogDebug(exception, "Could not read optional MusicCast sound controls for {AudioComponentId}", AudioComponentId);
                    }
                    failed = true;
                }

                // The per-iteration source cancels whichever wait did not finish: the channel read
                // or the delay.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
                var ready = connection.Updates.Reader.ReadAsync(wait.Token).AsTask();
                var delay = _monitorDelay(wait.Token);
                try
                {
                    // The inner await rethrows the winning task's exception, such as a
                    // cancellation when Disconnect cancels the token.
                    await (await Task.WhenAny(ready, delay).ConfigureAwait(false)).ConfigureAwait(false);
                }
                finally
                {
                    await wait.CancelAsync().ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (connection.Token.IsCancellationRequested)
        {
        }
        finally
        {
            // The loop owns the token source. Disconnect only cancels it, and the dispose happens
            // here once the loop has ended.
            connection.Source.Dispose();
        }
    }

    /// <summary>
    /// One Connection is created per Connect call and holds all of that connection's state.
    /// </summary>
    private sealed record Connection(MusicCastSoundControlClient Client, CancellationTokenSource Source, CancellationToken Token)
    {
        public bool HasSupportedControls { get; set; }
        public IReadOnlyList<SoundControl> PublishedControls { get; set; }
        public Task Monitoring { get; set; } = Task.CompletedTask;
        public IDisposable Subscription { get; set; }
        public Channel<bool> Updates { get; } = System.Threading.Channels.Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    }
}
