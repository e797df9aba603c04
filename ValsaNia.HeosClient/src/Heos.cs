using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValsaNia.HeosClient.Commands;
using ValsaNia.HeosClient.Commands.Browse;
using ValsaNia.HeosClient.Commands.Group;
using ValsaNia.HeosClient.Commands.Player;
using ValsaNia.HeosClient.Commands.System;
using ValsaNia.HeosClient.Connection;
using ValsaNia.HeosClient.Events;
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosClient;

/// <summary>
/// One connection to a HEOS player's CLI (TCP, port 1255 unless the options say otherwise).
/// Commands are sent one at a time; each waits for the response line naming the same command,
/// while event lines (after system/register_for_change_events) are published on <see cref="Events"/>.
/// </summary>
public sealed class Heos : IAsyncDisposable
{
    /// <summary>
    /// Payload numbers sent as JSON strings, such as "qid":"3", can then bind to the numeric
    /// properties of the payload records.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };

    private readonly string _host;
    private readonly HeosConnectionOptions _options;
    private readonly ILogger? _logger;
    /// <summary>
    /// Only one command is in flight at a time, because _pending holds a single entry and replies
    /// are matched to it by command name alone.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly Subject<object> _events = new();
    /// <summary>
    /// Only DisposeAsync cancels this. It stops both loops, and it tells the read loop that the
    /// disconnect was deliberate rather than lost.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    /// <summary>
    /// The sending task writes this and the read loop reads it. It is null whenever no command is
    /// waiting.
    /// </summary>
    private volatile PendingCommand? _pending;
    private bool _disposed;

    public Heos(string host, HeosConnectionOptions? options = null, ILogger? logger = null)
    {
        _host = host;
        _options = options ?? new HeosConnectionOptions();
        _logger = logger;
    }

    public HeosConnectionState ConnectionState { get; private set; } = HeosConnectionState.Disconnected;

    public event EventHandler<HeasConnectionStateChangeEventArgs>? ConnectionStateChanged;

    /// <summary>Change events of the player: the records of <see cref="ValsaNia.HeosClient.Events"/>.</summary>
    public IObservable<object> Events => _events.AsObservable();

    /// <summary>
    /// Connecting is reported before the attempt, and Disconnected if it fails. The connect attempt
    /// is bounded by CommandTimeoutMs.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        SetState(HeosConnectionState.Connecting);
        var client = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            timeout.CancelAfter(_options.CommandTimeoutMs);
            await client.ConnectAsync(_host, _options.Port, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            client.Dispose();
            SetState(HeosConnectionState.Disconnected);
            // A cancellation by the caller surfaces as OperationCanceledException. A timeout or a
            // socket error becomes HeosConnectionException.
            if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
            throw new HeosConnectionException(_host, $"Could not connect to the HEOS CLI at {_host}:{_options.Port}.", e);
        }

        _client = client;
        _stream = client.GetStream();
        SetState(HeosConnectionState.Connected);
        // Neither loop is awaited. The read loop reports its end only through
        // ConnectionStateChanged.
        _ = ReadLoopAsync(_stream);
        // A zero or negative interval starts no heartbeat.
        if (_options.HeartbeatIntervalMs > 0)
            _ = HeartbeatLoopAsync();
    }

    public Task<bool> RegisterForChangeEventsAsync(bool enable, CancellationToken cancellationToken = default)
        => RunAsync(new RegisterForChangeEventsCommand(enable), cancellationToken);

    public Task<bool> SignInAsync(string username, string password, CancellationToken cancellationToken = default)
        => RunAsync(new SignInCommand(username, password), cancellationToken);

    public Task<bool> SignOutAsync(CancellationToken cancellationToken = default)
        => RunAsync(new SignOutCommand(), cancellationToken);

    public async Task<IReadOnlyList<HeosPlayer>> GetPlayersAsync(CancellationToken cancellationToken = default)
        => Items(await QueryAsync(new GetPlayersCommand(), cancellationToken).ConfigureAwait(false), HeosPlayer.From);

    public async Task<HeosPlayer?> GetPlayerInfoAsync(long playerId, CancellationToken cancellationToken = default)
    {
        var response = await QueryAsync(new GetPlayerInfoCommand(playerId), cancellationToken).ConfigureAwait(false);
        return response.Payload is { ValueKind: JsonValueKind.Object } payload ? HeosPlayer.From(payload) : null;
    }

    public async Task<HeosVolume> GetVolumeAsync(long playerId, CancellationToken cancellationToken = default)
    {
        // This takes two round trips, level and then mute. An unparsable or missing level reads as
        // 0.
        var level = await QueryAsync(new GetVolumeCommand(playerId), cancellationToken).ConfigureAwait(false);
        var mute = await QueryAsync(new GetMuteCommand(playerId), cancellationToken).ConfigureAwait(false);
        return new HeosVolume(
            int.TryParse(Message(level, "level"), out var value) ? value : 0,
            Message(mute, "state") == "on");
    }

    public Task<bool> SetVolumeAsync(long playerId, int level, CancellationToken cancellationToken = default)
        => RunAsync(new SetVolumeCommand(playerId, level), cancellationToken);

    /// <summary>Raises or lowers the volume by <paramref name="delta"/> percent (the CLI takes steps of 1 to 10).</summary>
    public Task<bool> AdjustVolumeAsync(long playerId, int delta, CancellationToken cancellationToken = default)
    {
        // A delta of zero sends nothing and counts as success. A negative delta goes out as
        // volume_down with its magnitude, so -5 sends a step of 5.
        if (delta == 0) return Task.FromResult(true);
        return delta > 0
            ? RunAsync(new VolumeUpCommand(playerId, delta), cancellationToken)
            : RunAsync(new VolumeDownCommand(playerId, -delta), cancellationToken);
    }

    public Task<bool> SetMuteAsync(long playerId, bool mute, CancellationToken cancellationToken = default)
        => RunAsync(new SetMuteCommand(playerId, mute), cancellationToken);

    public async Task<PlayState?> GetPlayStateAsync(long playerId, CancellationToken cancellationToken = default)
    {
        var response = await QueryAsync(new GetPlayStateCommand(playerId), cancellationToken).ConfigureAwait(false);
        // An unknown or missing state gives null rather than a default.
        return Message(response, "state") switch
        {
            "play" => PlayState.Play,
            "pause" => PlayState.Pause,
            "stop" => PlayState.Stop,
            _ => null,
        };
    }

    public Task<bool> SetPlayStateAsync(long playerId, PlayState state, CancellationToken cancellationToken = default)
        => RunAsync(new SetPlayStateCommand(playerId, state), cancellationToken);

    public Task<bool> PlayNextAsync(long playerId, CancellationToken cancellationToken = default)
        => RunAsync(new PlayNextCommand(playerId), cancellationToken);

    public Task<bool> PlayPreviousAsync(long playerId, CancellationToken cancellationToken = default)
        => RunAsync(new PlayPreviousCommand(playerId), cancellationToken);

    public async Task<HeosNowPlayingMedia?> GetNowPlayingMediaAsync(long playerId, CancellationToken cancellationToken = default)
    {
        var response = await QueryAsync(new GetNowPlayingMediaCommand(playerId), cancellationToken).ConfigureAwait(false);
        if (response.Payload is not { ValueKind: JsonValueKind.Object } payload) return null;
        var media = payload.Deserialize<NowPlayingPayload>(PayloadOptions)!;
        return new HeosNowPlayingMedia
        {
            Type = media.Type, Song = media.Song, Album = media.Album, Artist = media.Artist,
            ImageUrl = media.ImageUrl, MediaId = media.Mid, QueueId = media.Qid, SourceId = media.Sid,
            Station = media.Station,
        };
    }

    public async Task<HeosPlayMode> GetPlayModeAsync(long playerId, CancellationToken cancellationToken = default)
    {
        var response = await QueryAsync(new GetPlayModeCommand(playerId), cancellationToken).ConfigureAwait(false);
        // Anything other than on_all or on_one, including a missing value, reads as Off.
        var repeat = Message(response, "repeat") switch
        {
            "on_all" => RepeatMode.All,
            "on_one" => RepeatMode.One,
            _ => RepeatMode.Off,
        };
        return new HeosPlayMode(repeat, Message(response, "shuffle") == "on");
    }

    public Task<bool> SetPlayModeAsync(long playerId, RepeatMode repeat, bool shuffle, CancellationToken cancellationToken = default)
        => RunAsync(new SetPlayModeCommand(playerId, repeat, shuffle), cancellationToken);

    public async Task<IReadOnlyList<HeosQueueItem>> GetQueueAsync(long playerId, int start = 0, int count = 100, CancellationToken cancellationToken = default)
    {
        // The range is inclusive at both ends. With start 0 and count 100 the request is 0,99,
        // while a count of 0 gives an end one before the start.
        var response = await QueryAsync(new GetQueueCommand(playerId, start, start + count - 1), cancellationToken).ConfigureAwait(false);
        return Items(response, e =>
        {
            var item = e.Deserialize<QueueItemPayload>(PayloadOptions)!;
            return new HeosQueueItem
            {
                QueueId = item.Qid, Song = item.Song ?? "", Album = item.Album, Artist = item.Artist,
                ImageUrl = item.ImageUrl, MediaId = item.Mid,
            };
        });
    }

    public Task<bool> MoveQueueItemAsync(long playerId, int sourceQueueId, int destinationQueueId, CancellationToken cancellationToken = default)
        => RunAsync(new MoveQueueItemCommand(playerId, sourceQueueId, destinationQueueId), cancellationToken);

    public Task<bool> RemoveFromQueueAsync(long playerId, int[] queueIds, CancellationToken cancellationToken = default)
        => RunAsync(new RemoveFromQueueCommand(playerId, queueIds), cancellationToken);

    public Task<bool> ClearQueueAsync(long playerId, CancellationToken cancellationToken = default)
        => RunAsync(new ClearQueueCommand(playerId), cancellationToken);

    public Task<bool> SaveQueueAsync(long playerId, string name, CancellationToken cancellationToken = default)
        => RunAsync(new SaveQueueCommand(playerId, name), cancellationToken);

    public Task<bool> PlayQueueItemAsync(long playerId, int queueId, CancellationToken cancellationToken = default)
        => RunAsync(new PlayQueueCommand(playerId, queueId), cancellationToken);

    public async Task<IReadOnlyList<HeosMusicSource>> GetMusicSourcesAsync(CancellationToken cancellationToken = default)
        => Items(await QueryAsync(new GetMusicSourcesCommand(), cancellationToken).ConfigureAwait(false), HeosMusicSource.From);

    /// <summary>Lists a source (or one of its containers); with a count, only that page.</summary>
    public async Task<IReadOnlyList<HeosMediaItem>> BrowseAsync(long sourceId, string? containerId = null, int start = 0, int? count = null, CancellationToken cancellationToken = default)
    {
        var parameters = new List<KeyValuePair<string, string>> { new("sid", sourceId.ToString()) };
        // An empty container id is left out, the same as null.
        if (!string.IsNullOrEmpty(containerId)) parameters.Add(new("cid", containerId));
        // The range is inclusive, so start 10 and count 20 send "10,29". Without a positive count
        // no range is sent and start is ignored.
        if (count is > 0) parameters.Add(new("range", $"{start},{start + count.Value - 1}"));
        var response = await QueryAsync(new Command("browse", "browse", parameters), cancellationToken).ConfigureAwait(false);
        return Items(response, HeosMediaItem.From);
    }

    public async Task<IReadOnlyList<HeosMediaItem>> GetHeosFavoritesAsync(CancellationToken cancellationToken = default)
        => Items(await QueryAsync(new GetHeosFavoritesCommand(), cancellationToken).ConfigureAwait(false), HeosMediaItem.From);

    /// <summary>Plays a HEOS favourite, a station of the favourites source (sid 1028).</summary>
    public Task<bool> PlayHeosFavoriteAsync(long playerId, string? mediaId, string? containerId, string? name, CancellationToken cancellationToken = default)
        => RunAsync(new PlayStreamCommand(playerId, 1028, containerId, mediaId, name), cancellationToken);

    public Task<bool> PlayStreamAsync(long playerId, long sourceId, string? containerId, string? mediaId, string? name, CancellationToken cancellationToken = default)
        => RunAsync(new PlayStreamCommand(playerId, sourceId, containerId, mediaId, name), cancellationToken);

    public Task<bool> PlayInputAsync(long playerId, string input, CancellationToken cancellationToken = default)
        => RunAsync(new PlayInputCommand(playerId, input), cancellationToken);

    /// <summary>
    /// This is sent as browse/play_stream carrying only pid and url.
    /// </summary>
    public Task<bool> PlayUrlAsync(long playerId, string url, CancellationToken cancellationToken = default)
        => RunAsync(new Command("browse", "play_stream", [new("pid", playerId.ToString()), new("url", url)]), cancellationToken);

    public Task<bool> AddToQueueAsync(long playerId, long sourceId, string containerId, AddToQueueOption option, CancellationToken cancellationToken = default, string? mediaId = null)
        => RunAsync(new AddToQueueCommand(playerId, sourceId, containerId, option, mediaId), cancellationToken);

    public async Task<IReadOnlyList<HeosSearchCriteria>> GetSearchCriteriaAsync(long sourceId, CancellationToken cancellationToken = default)
        => Items(await QueryAsync(new GetSearchCriteriaCommand(sourceId), cancellationToken).ConfigureAwait(false),
            e => new HeosSearchCriteria((int)(HeosJson.Long(e, "scid") ?? 0), HeosJson.Text(e, "name") ?? ""));

    public async Task<IReadOnlyList<HeosMediaItem>> SearchAsync(long sourceId, string searchString, int searchCriteriaId, int start = 0, int count = 50, CancellationToken cancellationToken = default)
        => Items(await QueryAsync(new SearchCommand(sourceId, searchString, searchCriteriaId, start, count), cancellationToken).ConfigureAwait(false), HeosMediaItem.From);

    public async Task<IReadOnlyList<HeosGroup>> GetGroupsAsync(CancellationToken cancellationToken = default)
        => Items(await QueryAsync(new GetGroupsCommand(), cancellationToken).ConfigureAwait(false), e => new HeosGroup(
            HeosJson.Long(e, "gid") ?? 0,
            HeosJson.Text(e, "name") ?? "",
            e.TryGetProperty("players", out var players) && players.ValueKind == JsonValueKind.Array
                ? players.EnumerateArray().Select(p => new HeosGroupMember(
                    HeosJson.Long(p, "pid") ?? 0, HeosJson.Text(p, "name") ?? "", HeosJson.Text(p, "role") == "leader")).ToArray()
                : []));

    /// <summary>As <see cref="GetGroupsAsync"/>, but null when the groups could not be read.</summary>
    public async Task<IReadOnlyList<HeosGroup>?> TryGetGroupsAsync(CancellationToken cancellationToken = default)
    {
        // Only HeosException is caught. OperationCanceledException from the caller's token still
        // propagates.
        try
        {
            return await GetGroupsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HeosException)
        {
            return null;
        }
    }

    /// <summary>Groups the players with the first as leader; a single id ungroups that leader's group.</summary>
    public Task<bool> SetGroupAsync(long[] playerIds, CancellationToken cancellationToken = default)
        => RunAsync(new SetGroupCommand(playerIds), cancellationToken);

    /// <summary>
    /// The order matters here. Cancelling _lifetime first makes the read loop exit quietly instead
    /// of reporting a lost connection, and the socket is closed before the waiting command is
    /// failed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        _client?.Dispose();
        // A command still inside SendAsync gets this exception instead of waiting for its timeout.
        _pending?.Response.TrySetException(new HeosConnectionException(_host, "The connection was closed."));
        if (ConnectionState != HeosConnectionState.Disconnected)
            SetState(HeosConnectionState.Disconnected);
        // Subscribers to Events see completion.
        _events.OnCompleted();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>Sends an action; a rejection (result=fail, with its eid) is logged and returns false.</summary>
    private async Task<bool> RunAsync(HeosCommand command, CancellationToken cancellationToken)
    {
        // A rejection returns false, but connection loss and timeouts still throw from SendAsync.
        var response = await SendAsync(command, cancellationToken).ConfigureAwait(false);
        var result = new HeosResponse<JsonElement?>(response.Heos, response.Payload);
        if (!result.Success)
        {
            _logger?.LogWarning("HEOS rejected {Command}: eid={ErrorId}, {Text}",
                Name(command), result.ErrorId, result.ErrorMessage);
        }
        return result.Success;
    }

    /// <summary>Sends a query; a rejection throws <see cref="HeosCommandException"/> with the eid.</summary>
    private async Task<HeosRawResponse> QueryAsync(HeosCommand command, CancellationToken cancellationToken)
    {
        var response = await SendAsync(command, cancellationToken).ConfigureAwait(false);
        var result = new HeosResponse<JsonElement?>(response.Heos, response.Payload);
        if (!result.Success)
            throw new HeosCommandException(Name(command), result.ErrorMessage ?? "The HEOS device rejected the command.", result.ErrorId);
        return response;
    }

    private async Task<HeosRawResponse> SendAsync(HeosCommand command, CancellationToken cancellationToken)
    {
        var name = Name(command);
        // Waiting for the gate honours the caller's token. A command's timeout starts only once it
        // holds the gate, so queued commands can wait longer than CommandTimeoutMs in total.
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stream = _stream;
            // This is checked after taking the gate, so commands queued behind one that lost the
            // connection fail here rather than writing to a dead stream.
            if (stream is null || ConnectionState != HeosConnectionState.Connected)
                throw new HeosConnectionException(_host, "Not connected to the HEOS device.");

            // RunContinuationsAsynchronously keeps the caller's continuation off the read loop's
            // thread. Without it, TrySetResult in HandleLine could run the caller's code inline
            // and stall reading.
            var response = new TaskCompletionSource<HeosRawResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // This is set before the write so that a reply arriving straight after it still finds
            // its entry.
            _pending = new PendingCommand(name, response);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One timeout covers both the write and the wait for the reply.
            timeout.CancelAfter(_options.CommandTimeoutMs);
            try
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(command.BuildCommand() + "\r\n"), timeout.Token).ConfigureAwait(false);
                // A timeout stops only the wait, and the player may still answer later.
                return await response.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller did not request can only come from the timeout, so it
                // is reported as HeosTimeoutException.
                throw new HeosTimeoutException(name, TimeSpan.FromMilliseconds(_options.CommandTimeoutMs));
            }
            catch (IOException e)
            {
                throw new HeosConnectionException(_host, "The connection to the HEOS device failed.", e);
            }
            finally
            {
                // Clearing this in finally means replies that arrive once no command waits are
                // dropped by HandleLine.
                _pending = null;
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream)
    {
        Exception? error = null;
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            while (true)
            {
                var line = await reader.ReadLineAsync(_lifetime.Token).ConfigureAwait(false);
                if (line is null) break;
                // Blank lines between replies are skipped.
                if (line.Length > 0) HandleLine(line);
            }
        }
        catch (Exception e) when (!_lifetime.IsCancellationRequested)
        {
            // Any failure while not disposing is kept as the cause of the lost connection.
            error = e;
        }
        catch
        {
            // Errors after DisposeAsync end the loop silently, since disposal has already failed
            // the pending command and set Disconnected.
            return;
        }

        // An end of stream after disposal also exits quietly.
        if (_lifetime.IsCancellationRequested) return;
        var lost = new HeosConnectionException(_host, "The HEOS device closed the connection.", error);
        // The stream is cleared before the state changes, so SendAsync rejects new commands even
        // before handlers of the state change have run.
        _stream = null;
        _pending?.Response.TrySetException(lost);
        SetState(HeosConnectionState.Disconnected, lost);
    }

    private void HandleLine(string line)
    {
        HeosRawResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<HeosRawResponse>(line);
        }
        catch (JsonException e)
        {
            _logger?.LogDebug(e, "Ignoring a HEOS line that is not JSON");
            return;
        }
        // Lines without a "heos" header, or the JSON literal null, are ignored.
        if (response?.Heos is null) return;

        // Events are checked first, so an event line can never complete a waiting command.
        if (response.Heos.Command.StartsWith("event/", StringComparison.Ordinal))
        {
            PublishEvent(response.Heos);
            return;
        }
        // Long-running commands first answer "command under process"; the real reply follows.
        if (response.Heos.Message.StartsWith("command under process", StringComparison.Ordinal))
            return;

        // The reply is matched as group/name, ignoring case. Replies to any other command are
        // dropped.
        if (_pending is { } pending && string.Equals(pending.Command, response.Heos.Command, StringComparison.OrdinalIgnoreCase))
            pending.Response.TrySetResult(response);
    }

    private void PublishEvent(HeosResponseHeader header)
    {
        var message = header.ParseMessage();
        // Events without a numeric pid are dropped entirely.
        if (!message.TryGetValue("pid", out var pidText) || !long.TryParse(pidText, out var pid))
            return;
        // Unknown events are dropped. A volume event without a parsable level reports 0, and mute
        // is true only for "on".
        object? change = header.Command switch
        {
            "event/player_now_playing_changed" => new PlayerNowPlayingChangedEvent(pid),
            "event/player_volume_changed" => new PlayerVolumeChangedEvent(pid,
                message.TryGetValue("level", out var level) && int.TryParse(level, out var value) ? value : 0,
                message.TryGetValue("mute", out var mute) && mute == "on"),
            "event/repeat_mode_changed" or "event/shuffle_mode_changed" => new PlayerPlayModeChangedEvent(pid),
            "event/player_queue_changed" => new PlayerQueueChangedEvent(pid),
            _ => null,
        };
        // OnNext runs subscribers on the read loop's thread, so a slow subscriber delays every
        // reply behind it.
        if (change is not null) _events.OnNext(change);
    }

    private async Task HeartbeatLoopAsync()
    {
        try
        {
            // The loop ends once the state leaves Connected, which is checked before each delay.
            while (!_lifetime.IsCancellationRequested && ConnectionState == HeosConnectionState.Connected)
            {
                await Task.Delay(_options.HeartbeatIntervalMs, _lifetime.Token).ConfigureAwait(false);
                // This goes through the same gate and timeout as other commands. A rejected
                // heartbeat only logs and returns false, so the loop keeps running.
                await RunAsync(new HeartBeatCommand(), _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or HeosException)
        {
            // A missed heartbeat shows as a lost connection through the read loop.
        }
    }

    private void SetState(HeosConnectionState state, Exception? error = null)
    {
        ConnectionState = state;
        // Handlers run synchronously on the caller's thread, which for a lost connection is the
        // read loop's thread.
        ConnectionStateChanged?.Invoke(this, new HeasConnectionStateChangeEventArgs(state, error));
    }

    /// <summary>
    /// This gives names such as "player/save_queue", which are what replies are matched against.
    /// </summary>
    private static string Name(HeosCommand command) => command.CommandGroup + "/" + command.CommandName;

    /// <summary>
    /// This is null when the message lacks the key.
    /// </summary>
    private static string? Message(HeosRawResponse response, string key)
        => response.Heos.ParseMessage().TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// A missing or non-array payload gives an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<T> Items<T>(HeosRawResponse response, Func<JsonElement, T> map)
        => response.Payload is { ValueKind: JsonValueKind.Array } payload
            ? payload.EnumerateArray().Select(map).ToArray()
            : [];

    private sealed record PendingCommand(string Command, TaskCompletionSource<HeosRawResponse> Response);

    /// <summary>A command whose parameters are given as they are (browse with a container, play_stream of a URL).</summary>
    private sealed class Command(string group, string name, IReadOnlyList<KeyValuePair<string, string>> parameters) : HeosCommand
    {
        public override string CommandGroup => group;
        public override string CommandName => name;
        /// <summary>
        /// The list is returned as given and can be enumerated more than once.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, string>> GetParameters() => parameters;
    }
}
