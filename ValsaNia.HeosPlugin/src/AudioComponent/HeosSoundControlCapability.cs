/*
 * Exposes a HEOS device's sound controls as an amplifier capability, through a
 * HeosSoundControlClient built from a device description URI, and keeps them current with a
 * background poll. Connect replaces any previous Connection with a new one that owns its own
 * client and cancellation source, then starts Monitor, which calls Read in a loop with a delay
 * between rounds. Read and SetSoundControlValue share one semaphore, so only one device request
 * runs at a time. Results are applied only if their connection is still the current one. Publish
 * notifies listeners only when the control list differs from the last one published for that
 * connection.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

public sealed class HeosSoundControlCapability : ISoundControlCapability, IHeosAudioComponentCapability
{
    /// <summary>
    /// Shared by every instance built with the public constructor; redirects are not followed and
    /// each request times out after 5 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    private readonly IAudioComponent _component;
    private readonly Func<Uri> _descriptionUri;
    private readonly INotificationService _notifications;
    private readonly HttpClient _http;
    /// <summary>
    /// Awaited between poll rounds; the public constructor waits 5 seconds, and cancelling the
    /// token ends the wait and the loop.
    /// </summary>
    private readonly Func<CancellationToken, Task> _monitorDelay;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes reads and writes against the device across all connections of this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Connection? _connection;
    /// <summary>
    /// Points at the current connection only while its latest read returned at least one control,
    /// which is what CapabilityEnabled checks.
    /// </summary>
    private Connection? _availableConnection;

    public HeosSoundControlCapability(
        HeosAudioComponent component,
        INotificationService notifications)
        : this(component, () => new UriBuilder(Uri.UriSchemeHttp, component.Hostname, 60006, "/upnp/desc/aios_device/aios_device.xml").Uri, notifications, Http,
            token => Task.Delay(TimeSpan.FromSeconds(5), token), component.Logger)
    {
    }

    internal HeosSoundControlCapability(
        IAudioComponent component,
        Func<Uri> descriptionUri,
        INotificationService notifications,
        HttpClient http,
        Func<CancellationToken, Task> monitorDelay,
        ILogger? logger = null)
    {
        _component = component;
        _descriptionUri = descriptionUri;
        _notifications = notifications;
        _http = http;
        _monitorDelay = monitorDelay;
        // A null logger becomes NullLogger, so logging calls never need a null check.
        _logger = logger ?? NullLogger.Instance;
    }

    public string AudioComponentId => _component.Id;
    public AudioComponentType ComponentType => AudioComponentType.Amplifier;
    public bool CapabilityEnabled => _connection is not null && ReferenceEquals(_connection, _availableConnection);
    internal Task Monitoring => _connection?.Monitoring ?? Task.CompletedTask;

    public void Connect()
    {
        // Cancels any earlier connection first, so at most one monitor loop belongs to the current
        // connection.
        Disconnect();
        var source = new CancellationTokenSource();
        var connection = new Connection(new HeosSoundControlClient(_http, _descriptionUri()), source, source.Token);
        _connection = connection;
        // Monitoring is set after _connection, so Read and Notify inside Monitor already see this
        // connection as current.
        connection.Monitoring = Monitor(connection);
    }

    public void Disconnect()
    {
        // Exchange makes repeated Disconnect calls cancel only once; the source itself is disposed
        // by Monitor's finally block, not here.
        Interlocked.Exchange(ref _connection, null)?.Source.Cancel();
        _availableConnection = null;
    }

    public Task<IReadOnlyList<SoundControl>> GetSoundControls(CancellationToken cancellationToken = default)
    {
        // An on-demand read does not publish; without a connection it returns an empty list.
        return _connection is { } connection
            ? Read(connection, cancellationToken, false)
            : Task.FromResult<IReadOnlyList<SoundControl>>(Array.Empty<SoundControl>());
    }

    private async Task<IReadOnlyList<SoundControl>> Read(Connection connection, CancellationToken cancellationToken, bool publish)
    {
        // Linking to the connection token lets Disconnect or a reconnect cancel a request that is
        // waiting or in flight.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var controls = await connection.Client.GetControls(linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            // A connection replaced during the request must not change shared state, so its result
            // is dropped.
            if (!ReferenceEquals(_connection, connection))
            {
                return Array.Empty<SoundControl>();
            }

            // HasSupportedControls stays true once any read has returned controls, and later
            // failures no longer turn into empty results.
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
            connection.PublishedControls = null;
            // Clears availability only if it still points at this connection, leaving a newer
            // connection's state alone.
            Interlocked.CompareExchange(ref _availableConnection, null, connection);
            // An on-demand read on a device that has never reported controls returns empty instead
            // of throwing. Monitor reads always rethrow so the loop can log them.
            if (!publish && !connection.HasSupportedControls)
            {
                return Array.Empty<SoundControl>();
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
        var connection = _connection ?? throw new InvalidOperationException("The HEOS device is disconnected.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, cancellationToken);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // The client returns the full updated control list, which is published only if the
            // connection is still current.
            var controls = await connection.Client.SetValue(controlId, value, linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            if (ReferenceEquals(_connection, connection))
            {
                Publish(connection, controls);
            }
        }
        catch
        {
            // Clearing the published list makes the next successful read publish again, even if
            // the values are unchanged.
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
        // Comparison uses element equality of SoundControl, so an identical list produces no
        // notification.
        if (connection.PublishedControls is { } published && published.SequenceEqual(controls))
        {
            return;
        }

        connection.PublishedControls = controls;
        // The notification is not awaited; Notify catches and logs its own failures.
        _ = Notify(connection);
    }

    private async Task Notify(Connection connection)
    {
        // Skips the notification if the connection was replaced or cancelled since Publish ran.
        if (!ReferenceEquals(_connection, connection) || connection.Token.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await _notifications.Notify(new SoundControlsChangedNotification(_component, ComponentType)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Could not publish HEOS sound controls for {AudioComponentId}",
                AudioComponentId);
        }
    }

    private async Task Monitor(Connection connection)
    {
        // Logs only the first failure of a streak; a successful read resets it.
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
                    break;
                }
                catch (Exception exception)
                {
                    if (!failed)
                    {
                        _logger.LogDebug(
                            exception,
                            "Could not read optional HEOS sound controls for {AudioComponentId}",
                            AudioComponentId);
                    }

                    failed = true;
                }

                // Cancellation of this delay escapes the inner try and is caught by the outer
                // handler, which ends the loop.
                await _monitorDelay(connection.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (connection.Token.IsCancellationRequested)
        {
        }
        finally
        {
            connection.Source.Dispose();
        }
    }

    /// <summary>
    /// Groups everything tied to one Connect call, so state from an old connection can be told
    /// apart by reference.
    /// </summary>
    private sealed record Connection(HeosSoundControlClient Client, CancellationTokenSource Source, CancellationToken Token)
    {
        public bool HasSupportedControls { get; set; }
        public IReadOnlyList<SoundControl>? PublishedControls { get; set; }
        public Task Monitoring { get; set; } = Task.CompletedTask;
    }
}
