/*
 * Talks to an AV receiver over one long-lived TCP connection, sending ASCII commands ended by a
 * carriage return. Each request goes through AskAsync, which opens the connection through
 * EnsureConnectedAsync when needed. It then registers a waiter with a line predicate, writes the
 * command and waits up to two seconds for a matching line. A background ReadLoopAsync splits
 * incoming bytes into lines and hands each one to HandleLine. HandleLine updates the cached power,
 * volume, maximum, mute and input values, completes the first matching waiter and raises
 * StateChanged. When the connection ends, the cache is cleared, an invalidation event is raised,
 * and the next request reconnects.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ValsaNia.HeosClient.Avr;

/// <summary>Power state reported by PW?.</summary>
public enum DenonPowerState
{
    Unknown,
    On,
    Standby
}

/// <summary>Which snapshot fields a <see cref="DenonAvrStateChangedEventArgs"/> refreshed.</summary>
[Flags]
public enum DenonAvrStateFields
{
    None = 0,
    PowerState = 1 << 0,
    MasterVolume = 1 << 1,
    MuteState = 1 << 2,
    InputSource = 1 << 3,
    All = PowerState | MasterVolume | MuteState | InputSource
}

/// <summary>
/// Denon/Marantz receiver control over its telnet port (23): PW, MV, MU, SI and the display and
/// standby settings. One connection is opened on first use and kept; every line the receiver sends,
/// asked for or not, updates the cached snapshot and raises <see cref="StateChanged"/>.
/// </summary>
public sealed class DenonAvrControlClient : IDisposable
{
    /// <summary>
    /// Bounds both the connect attempt and each wait for a reply. A reply that arrives later is
    /// still applied to the cache by the read loop, but its request has already returned null.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The receiver settings offered on the device settings page.</summary>
    public static IReadOnlyList<DenonAvrDeviceSetting> DeviceSettings { get; } =
    [
        new("dimmer", "Display brightness", "DIM ", new Dictionary<string, string>
            { ["BRI"] = "Bright", ["DIM"] = "Dim", ["DAR"] = "Dark", ["OFF"] = "Off" }),
        new("auto-standby", "Auto standby", "STBY", new Dictionary<string, string>
            { ["15M"] = "15 minutes", ["30M"] = "30 minutes", ["60M"] = "60 minutes", ["OFF"] = "Off" }),
    ];

    private readonly string _host;
    private readonly int _port;
    private readonly ILogger? _logger;
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly object _lock = new();
    /// <summary>
    /// Pending requests, each a line predicate and the source its matching line completes; guarded
    /// by _lock because callers and the read loop change it from different threads.
    /// </summary>
    private readonly List<(Func<string, bool> Match, TaskCompletionSource<string> Reply)> _waiters = [];
    private readonly CancellationTokenSource _lifetime = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    /// <summary>
    /// Increases with each new connection and travels with every event, so listeners can tell which
    /// connection a snapshot came from.
    /// </summary>
    private long _connectionId;
    private DenonPowerState _power;
    /// <summary>
    /// Set only from MVMAX lines and never cleared on disconnect; while it is null, only the
    /// caller's maximum limits volume adjustments.
    /// </summary>
    private double? _maximumVolumeDb;

    public DenonAvrControlClient(string host, int port = 23, ILogger? logger = null)
    {
        _host = host;
        _port = port;
        _logger = logger;
    }

    public event EventHandler<DenonAvrStateChangedEventArgs>? StateChanged;

    public double? CachedMasterVolumeDb { get; private set; }

    public bool? CachedMuteState { get; private set; }

    public string? CachedInputSourceToken { get; private set; }

    public async Task<DenonPowerState> QueryPowerStateAsync(CancellationToken cancellationToken = default)
    {
        // Any line starting with PW satisfies the wait, so an unrecognised PW value gives Unknown
        // rather than null.
        var reply = await AskAsync("PW?", line => line.StartsWith("PW", StringComparison.Ordinal), cancellationToken).ConfigureAwait(false);
        return reply is null ? DenonPowerState.Unknown : ParsePower(reply);
    }

    public async Task<double?> QueryMasterVolumeAsync(CancellationToken cancellationToken = default)
    {
        var reply = await AskAsync("MV?", IsMasterVolume, cancellationToken).ConfigureAwait(false);
        // Strips the MV prefix; digits that are not two or three plain digits give null.
        return reply is null ? null : ParseVolumeDb(reply[2..]);
    }

    public async Task<bool?> QueryMuteStateAsync(CancellationToken cancellationToken = default)
    {
        var reply = await AskAsync("MU?", line => line is "MUON" or "MUOFF", cancellationToken).ConfigureAwait(false);
        return reply is null ? null : reply == "MUON";
    }

    public async Task<string?> QueryInputSourceAsync(CancellationToken cancellationToken = default)
    {
        var reply = await AskAsync("SI?", line => line.StartsWith("SI", StringComparison.Ordinal), cancellationToken).ConfigureAwait(false);
        // Returns the raw token after SI; for example, a line SICD gives CD.
        return reply?[2..];
    }

    public async Task<bool> PowerOnAsync(CancellationToken cancellationToken = default)
        => await AskAsync("PWON", line => line == "PWON", cancellationToken).ConfigureAwait(false) is not null;

    public async Task<bool> StandbyAsync(CancellationToken cancellationToken = default)
        => await AskAsync("PWSTANDBY", line => line == "PWSTANDBY", cancellationToken).ConfigureAwait(false) is not null;

    public async Task<bool> SetMuteStateAsync(bool muted, CancellationToken cancellationToken = default)
    {
        var command = muted ? "MUON" : "MUOFF";
        return await AskAsync(command, line => line == command, cancellationToken).ConfigureAwait(false) is not null;
    }

    public async Task<bool> SetActiveInputSourceAsync(string token, CancellationToken cancellationToken = default)
    {
        var command = "SI" + token;
        // The echo is compared ignoring case, so a token given in a different case still counts as
        // confirmed.
        return await AskAsync(command, line => string.Equals(line, command, StringComparison.OrdinalIgnoreCase), cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Moves the master volume by <paramref name="deltaDb"/> (0.5 dB steps), never above
    /// <paramref name="maximumVolumeDb"/> nor the receiver's own maximum; returns the confirmed level.
    /// </summary>
    public async Task<double?> AdjustMasterVolumeAsync(double deltaDb, double maximumVolumeDb, CancellationToken cancellationToken = default)
    {
        // Uses the cached level when the read loop has one, saving a round trip; otherwise asks
        // the receiver.
        var current = CachedMasterVolumeDb ?? await QueryMasterVolumeAsync(cancellationToken).ConfigureAwait(false);
        if (current is null) return null;
        // The lower of the caller's limit and the receiver's reported maximum; without an MVMAX
        // line only the caller's limit applies.
        var ceiling = Math.Min(maximumVolumeDb, _maximumVolumeDb ?? maximumVolumeDb);
        // Clamps at -80 dB at the bottom and rounds to the nearest half step: -30.2 plus 1.0 gives
        // -29.2, doubled to -58.4, rounded to -58 and halved to -29.0.
        var target = Math.Round(Math.Clamp(current.Value + deltaDb, -80.0, ceiling) * 2, MidpointRounding.AwayFromZero) / 2;
        // Any MV level line completes this wait, so the returned level may come from another
        // change that arrived first rather than this command's echo.
        var reply = await AskAsync("MV" + FormatVolume(target), IsMasterVolume, cancellationToken).ConfigureAwait(false);
        return reply is null ? null : ParseVolumeDb(reply[2..]);
    }

    public async Task<string?> QueryDeviceSettingAsync(string id, CancellationToken cancellationToken = default)
    {
        // Single throws for an unknown id before anything is sent, so ids must come from
        // DeviceSettings.
        var setting = DeviceSettings.Single(s => s.Id == id);
        var reply = await AskAsync(setting.Prefix + "?", line => line.StartsWith(setting.Prefix, StringComparison.Ordinal), cancellationToken).ConfigureAwait(false);
        // Trims the text after the prefix; a value that is not one of the setting's option keys
        // gives null.
        var value = reply?[setting.Prefix.Length..].Trim();
        return value is not null && setting.Options.ContainsKey(value) ? value : null;
    }

    public async Task<bool> SetDeviceSettingAsync(string id, string value, CancellationToken cancellationToken = default)
    {
        var setting = DeviceSettings.Single(s => s.Id == id);
        var expected = setting.Prefix + value;
        return await AskAsync(expected, line => line == expected, cancellationToken).ConfigureAwait(false) is not null;
    }

    public void Dispose()
    {
        // Cancelling the lifetime token ends the read loop and any connect in progress; the read
        // loop then skips its invalidation event.
        _lifetime.Cancel();
        _client?.Dispose();
    }

    /// <summary>Sends a command and waits for the first line it matches; null when none comes in time.</summary>
    private async Task<string?> AskAsync(string command, Func<string, bool> match, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so the caller does not resume on the read loop's
        // thread inside TrySetResult and hold up further lines.
        var waiter = (match, new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            var stream = await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            // The waiter is registered before writing, so a quick reply cannot arrive while no one
            // is waiting for it.
            lock (_lock) _waiters.Add(waiter);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(command + "\r"), cancellationToken).ConfigureAwait(false);
            // WaitAsync throws TimeoutException after ReplyTimeout, and the catch below turns that
            // into null.
            return await waiter.Item2.Task.WaitAsync(ReplyTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or SocketException or TimeoutException or ObjectDisposedException)
        {
            // Power commands are logged in full; all others are logged by their first two
            // characters only.
            _logger?.LogDebug(e, "Denon/Marantz control at {Host}:{Port} did not answer {Command}", _host, _port, command.StartsWith("PW", StringComparison.Ordinal) ? command : command[..2]);
            return null;
        }
        catch (OperationCanceledException)
        {
            // Callers check their token after the call; a cancelled request reads as no answer.
            return null;
        }
        finally
        {
            // Removing the waiter in finally means a timed-out or failed request leaves nothing
            // behind to take a later line.
            lock (_lock) _waiters.Remove(waiter);
        }
    }

    private async Task<NetworkStream> EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        // The gate lets only one caller connect at a time, so concurrent first requests end up
        // sharing one connection.
        await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_stream is { } open) return open;
            var client = new TcpClient();
            // Ends the connect when the caller cancels, the client is disposed, or ReplyTimeout
            // passes.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            timeout.CancelAfter(ReplyTimeout);
            try
            {
                await client.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                client.Dispose();
                // A cancellation the caller did not ask for means the timeout or disposal fired;
                // it is reported as a TimeoutException, which AskAsync turns into null.
                throw new TimeoutException($"No connection to {_host}:{_port}.");
            }
            catch
            {
                client.Dispose();
                throw;
            }
            _client = client;
            _stream = client.GetStream();
            var connectionId = Interlocked.Increment(ref _connectionId);
            // The read loop is started without awaiting and runs until the connection closes; it
            // tags its events with this connection id.
            _ = ReadLoopAsync(_stream, connectionId);
            return _stream;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream, long connectionId)
    {
        var buffer = new byte[1024];
        var line = new StringBuilder();
        try
        {
            while (true)
            {
                // Reading stops on end of stream (a zero-byte read), an I/O error or disposal.
                var read = await stream.ReadAsync(buffer, _lifetime.Token).ConfigureAwait(false);
                if (read == 0) break;
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    // CR and LF both end a line, and the empty line between them is skipped, so
                    // MUON followed by CR LF yields one line.
                    if (c is '\r' or '\n')
                    {
                        if (line.Length > 0) HandleLine(line.ToString(), connectionId);
                        line.Clear();
                    }
                    else line.Append(c);
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }

        // The snapshot no longer belongs to any connection; the next request reconnects.
        _stream = null;
        CachedMasterVolumeDb = null;
        CachedMuteState = null;
        CachedInputSourceToken = null;
        _power = DenonPowerState.Unknown;
        // After Dispose no invalidation is raised; otherwise listeners get every field reset, with
        // isInvalidation set.
        if (!_lifetime.IsCancellationRequested)
            Raise(DenonAvrStateFields.All, connectionId, isInvalidation: true);
    }

    private void HandleLine(string line, long connectionId)
    {
        var changed = DenonAvrStateFields.None;
        if (line is "PWON" or "PWSTANDBY")
        {
            _power = ParsePower(line);
            changed = DenonAvrStateFields.PowerState;
        }
        else if (line.StartsWith("MVMAX", StringComparison.Ordinal))
        {
            // Stored for AdjustMasterVolumeAsync without raising an event; MVMAX 98 trims to 98
            // and gives 18 dB.
            _maximumVolumeDb = ParseVolumeDb(line[5..].Trim());
        }
        else if (IsMasterVolume(line) && ParseVolumeDb(line[2..]) is { } volume)
        {
            CachedMasterVolumeDb = volume;
            changed = DenonAvrStateFields.MasterVolume;
        }
        else if (line is "MUON" or "MUOFF")
        {
            CachedMuteState = line == "MUON";
            changed = DenonAvrStateFields.MuteState;
        }
        else if (line.StartsWith("SI", StringComparison.Ordinal))
        {
            CachedInputSourceToken = line[2..];
            changed = DenonAvrStateFields.InputSource;
        }

        TaskCompletionSource<string>? reply;
        // Only the first matching waiter gets the line, and any other waits for a later one; when
        // none matches, the default tuple's Reply is null.
        lock (_lock) reply = _waiters.FirstOrDefault(w => w.Match(line)).Reply;
        reply?.TrySetResult(line);

        // Lines that change no cached field, such as replies to device-setting queries, complete a
        // waiter without raising an event.
        if (changed != DenonAvrStateFields.None)
            Raise(changed, connectionId, isInvalidation: false);
    }

    private void Raise(DenonAvrStateFields fields, long connectionId, bool isInvalidation)
        => StateChanged?.Invoke(this, new DenonAvrStateChangedEventArgs(fields, _power, CachedMasterVolumeDb,
            _maximumVolumeDb, CachedMuteState, CachedInputSourceToken, connectionId, isInvalidation));

    /// <summary>
    /// Requiring a digit after MV separates level lines such as MV50 from MVMAX lines.
    /// </summary>
    private static bool IsMasterVolume(string line)
        => line.Length > 2 && line.StartsWith("MV", StringComparison.Ordinal) && char.IsAsciiDigit(line[2]);

    private static DenonPowerState ParsePower(string line) => line switch
    {
        "PWON" => DenonPowerState.On,
        "PWSTANDBY" => DenonPowerState.Standby,
        _ => DenonPowerState.Unknown,
    };

    /// <summary>"50" is 50 on the receiver's 0..98 scale (-30 dB); a third digit is a half step ("505" is -29.5 dB).</summary>
    private static double? ParseVolumeDb(string digits)
    {
        // NumberStyles.None rejects signs and spaces, and any length other than two or three
        // digits gives null.
        if (digits.Length is < 2 or > 3 || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return null;
        var level = digits.Length == 3 ? value / 10.0 : value;
        return level - 80.0;
    }

    private static string FormatVolume(double db)
    {
        var level = db + 80.0;
        var whole = (int)Math.Floor(level);
        // -29.5 dB is level 50.5, floor 50, fraction 0.5, so it becomes 505; -30 dB is level 50
        // and becomes 50.
        return level - whole >= 0.5
            ? (whole * 10 + 5).ToString("000", CultureInfo.InvariantCulture)
            : whole.ToString("00", CultureInfo.InvariantCulture);
    }
}
