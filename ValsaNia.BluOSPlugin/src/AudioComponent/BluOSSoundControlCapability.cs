/*
 * Exposes a BluOS player's sound controls as a sound-control capability: it polls them over HTTP
 * and sends a change notification when they differ from the last published list. Connect resolves
 * the player endpoint and starts a monitor loop tied to a new Connection, and Disconnect cancels
 * that loop. Reads, writes and the monitor share one semaphore, so only one HTTP call to the
 * device runs at a time. Each result is dropped if its connection has since been replaced, and the
 * capability counts as enabled only while the current connection's last read returned at least one
 * control.
 */
using Blu4Net;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

public sealed class BluOSSoundControlCapability : ISoundControlCapability, IBluOSAudioComponentCapability
{
    /// <summary>
    /// Shared by every instance built through the public constructor; redirects are not followed,
    /// and each request gives up after five seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    private readonly IAudioComponent _component;
    private readonly Func<Uri?> _endpoint;
    private readonly INotificationService _notifications;
    private readonly ILogger<BluOSSoundControlCapability> _logger;
    private readonly Func<CancellationToken, Task> _monitorDelay;
    private readonly BluOSSoundControlClient _client;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The current connection, replaced by Connect and cleared by Disconnect; callbacks compare
    /// against it to discard results that belong to an older connection.
    /// </summary>
    private Connection? _connection;
    /// <summary>
    /// Set to the current connection after a read that returned controls, and cleared by a read
    /// that returned none or by Disconnect.
    /// </summary>
    private Connection? _availableConnection;

    public BluOSSoundControlCapability(
        BluOSAudioComponent component,
        INotificationService notifications,
        ILogger<BluOSSoundControlCapability>? logger = null)
        : this(component, () => component.TryGetBluPlayer(out var player) ? player.Endpoint : null,
            notifications, HttpClient, token => Task.Delay(TimeSpan.FromSeconds(5), token), logger)
    {
    }

    internal BluOSSoundControlCapability(
        IAudioComponent component,
        Func<Uri?> endpoint,
        INotificationService notifications,
        HttpClient httpClient,
        Func<CancellationToken, Task> monitorDelay,
        ILogger<BluOSSoundControlCapability>? logger = null)
    {
        _component = component;
        _endpoint = endpoint;
        _notifications = notifications;
        _client = new BluOSSoundControlClient(httpClient);
        _monitorDelay = monitorDelay;
        _logger = logger ?? NullLogger<BluOSSoundControlCapability>.Instance;
    }

    public string AudioComponentId => _component.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public bool CapabilityEnabled => _connection is { } connection && ReferenceEquals(connection, _availableConnection);

    internal Task Monitoring => _connection?.MonitorTask ?? Task.CompletedTask;

    public void Connect()
    {
        // Cancels any earlier monitor first, so the old loop stops and its pending results are
        // discarded.
        Disconnect();
        var endpoint = _endpoint();
        // When the player cannot be resolved, the capability stays disconnected and
        // GetSoundControls returns an empty list.
        if (endpoint is null) return;

        var source = new CancellationTokenSource();
        var connection = new Connection(endpoint, source, source.Token);
        _connection = connection;
        connection.MonitorTask = Monitor(connection);
    }

    public void Disconnect()
    {
        // Exchange takes and clears the field in one step, so concurrent Disconnect calls cancel
        // the source only once; the monitor loop disposes the source, not this method.
        Interlocked.Exchange(ref _connection, null)?.Source.Cancel();
        _availableConnection = null;
    }

    public Task<IReadOnlyList<SoundControl>> GetSoundControls(CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        return connection is null
            ? Task.FromResult<IReadOnlyList<SoundControl>>([])
            : ReadControls(connection, cancellationToken, false);
    }

    private async Task<IReadOnlyList<SoundControl>> ReadControls(Connection connection, CancellationToken cancellationToken, bool publish)
    {
        // Linking to the connection token lets Disconnect abort an in-flight call even when the
        // caller's token is still live.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var controls = await _client.GetControls(connection.Endpoint, linked.Token).ConfigureAwait(false);
            // A Disconnect that lands while the response arrives becomes a cancellation rather
            // than a stale result.
            linked.Token.ThrowIfCancellationRequested();
            if (_connection != connection) return [];
            _availableConnection = controls.Count > 0 ? connection : null;
            if (publish) PublishIfChanged(connection, controls);
            return controls;
        }
        catch
        {
            // Clearing the published list makes the next successful read or write notify, even if
            // the controls are unchanged.
            connection.PublishedControls = null;
            throw;
        }
        finally { _gate.Release(); }
    }

    public async Task SetSoundControlValue(string controlId, double value, CancellationToken cancellationToken = default)
    {
        // Unlike reads, which return an empty list when disconnected, writes require a connection.
        var connection = _connection ?? throw new InvalidOperationException("The device is disconnected.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var controls = await _client.SetValue(connection.Endpoint, controlId, value, linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            // The write response carries the control list, so a change made here is published at
            // once instead of waiting for the next poll.
            if (_connection == connection) PublishIfChanged(connection, controls);
        }
        catch
        {
            connection.PublishedControls = null;
            throw;
        }
        finally { _gate.Release(); }
    }

    private void PublishIfChanged(Connection connection, IReadOnlyList<SoundControl> controls)
    {
        // Compares element by element using SoundControl equality; a null published list always
        // counts as a change.
        if (connection.PublishedControls?.SequenceEqual(controls) == true) return;
        connection.PublishedControls = controls;
        // Not awaited; NotifyChanged catches and logs its own failures.
        _ = NotifyChanged(connection);
    }

    private async Task NotifyChanged(Connection connection)
    {
        // Skips the notification if the connection was replaced or cancelled in the meantime.
        if (_connection != connection || connection.Token.IsCancellationRequested) return;
        try
        {
            await _notifications.Notify(new SoundControlsChangedNotification(_component, ComponentType)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not publish sound controls for {AudioComponentId}", AudioComponentId);
        }
    }

    private async Task Monitor(Connection connection)
    {
        var failed = false;
        try
        {
            while (true)
            {
                try
                {
                    await ReadControls(connection, connection.Token, true).ConfigureAwait(false);
                    failed = false;
                }
                catch (OperationCanceledException) when (connection.Token.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // Only the first failure in a run is logged, and a success resets the flag, so
                    // a device that stays unreachable logs one warning until it recovers.
                    if (!failed) _logger.LogWarning(ex, "Could not monitor sound controls for {AudioComponentId}", AudioComponentId);
                    failed = true;
                }
                // Cancellation during the wait throws out of the loop to the outer catch.
                await _monitorDelay(connection.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (connection.Token.IsCancellationRequested) { }
        finally { connection.Source.Dispose(); }
    }

    /// <summary>
    /// Record equality compares members, but each connection has its own token source, so two
    /// different connections never compare equal.
    /// </summary>
    private sealed record Connection(Uri Endpoint, CancellationTokenSource Source, CancellationToken Token)
    {
        public IReadOnlyList<SoundControl>? PublishedControls { get; set; }

        public Task MonitorTask { get; set; } = Task.CompletedTask;
    }
}
