// Stand-in for a HEOS device: the HEOS CLI (heos://group/command?k=v lines, JSON replies and change
// events) over the players, groups, queue, music sources and account it keeps. Listens on
// 127.0.0.1 only; the telnet receiver control and the UPnP service are in AvrTelnet.cs and Upnp.cs.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace HeosPlayerStandIn;

public sealed class HeosStandInOptions
{
    public int CliPort { get; set; } = 1255;
    public int TelnetPort { get; set; } = 23;
    public int UpnpPort { get; set; } = 60006;
    public string AccountName { get; set; } = "listener@example.com";
    public string AccountPassword { get; set; } = "heos-password";
}

public sealed record Track(string Song, string Album, string Artist, string MediaId);

public sealed class PlayerState(long pid, string name, string model, string ip)
{
    public long Pid { get; } = pid;
    public string Name { get; set; } = name;
    public string Model { get; } = model;
    public string Ip { get; } = ip;
    public int Volume { get; set; } = 20;
    public bool Mute { get; set; }
    public string PlayState { get; set; } = "stop";
    public string Repeat { get; set; } = "off";
    public bool Shuffle { get; set; }
    public List<Track> Queue { get; } = [];
    /// <summary>Position (1-based qid) of the playing queue entry; 0 when a station or input plays.</summary>
    public int CurrentQid { get; set; }
    /// <summary>A station, input or URL playing outside the queue: (sid, mid, name).</summary>
    public (long Sid, string Mid, string Name)? Stream { get; set; }
}

public sealed class HeosStandIn : IAsyncDisposable
{
    private const long TuneIn = 3, LocalMusic = 1024, Playlists = 1025, History = 1026, Inputs = 1027, Favorites = 1028;

    private readonly HeosStandInOptions _options;
    private readonly TcpListener _cli;
    private readonly AvrTelnet _telnet;
    private readonly Upnp _upnp;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Connection> _connections = [];
    private readonly object _lock = new();

    public HeosStandIn(HeosStandInOptions? options = null)
    {
        _options = options ?? new HeosStandInOptions();
        _cli = new TcpListener(IPAddress.Loopback, _options.CliPort);
        _telnet = new AvrTelnet(_options.TelnetPort);
        _upnp = new Upnp(_options.UpnpPort, this);
        // The receiver answers on 127.0.0.1; the second speaker is reached as "localhost" (same machine).
        Players.Add(new PlayerState(1, "Living Room", "Denon AVR-X2700H", "127.0.0.1"));
        Players.Add(new PlayerState(2, "Kitchen", "HEOS 1", "localhost"));
        // Station ids are not TuneIn guide ids, so the plug-in builds no TuneIn CDN image addresses for them.
        Stations.AddRange([("station:1", "Radio Paradise"), ("station:2", "Jazz24"), ("station:3", "BBC Radio 3")]);
        Albums.Add(("album:1", "Kind of Blue", "Miles Davis", [
            new("So What", "Kind of Blue", "Miles Davis", "track:1"),
            new("Freddie Freeloader", "Kind of Blue", "Miles Davis", "track:2"),
            new("Blue in Green", "Kind of Blue", "Miles Davis", "track:3")]));
        Albums.Add(("album:2", "Blue Train", "John Coltrane", [
            new("Blue Train", "Blue Train", "John Coltrane", "track:4"),
            new("Moment's Notice", "Blue Train", "John Coltrane", "track:5")]));
        FavoriteStations.AddRange([("station:1", "Radio Paradise"), ("station:2", "Jazz24")]);
    }

    /// <summary>
    /// This list holds only the two players the constructor adds, and nothing discovers more,
    /// whereas a HEOS system lists the HEOS devices found on its network.
    /// </summary>
    public List<PlayerState> Players { get; } = [];
    public List<(string Mid, string Name)> Stations { get; } = [];
    public List<(string Cid, string Name, string Artist, Track[] Tracks)> Albums { get; } = [];
    public List<(string Mid, string Name)> FavoriteStations { get; } = [];
    public List<(string Name, Track[] Tracks)> SavedPlaylists { get; } = [];
    public List<(string Mid, string Name)> HistoryItems { get; } = [];
    /// <summary>Groups as leader pid followed by member pids.</summary>
    public List<long[]> Groups { get; } = [];
    public string? SignedInAccount { get; private set; }
    public AvrTelnet Receiver => _telnet;
    public Upnp UpnpService => _upnp;
    public static readonly (string Mid, string Name)[] InputList =
        [("inputs/aux_in_1", "AUX In"), ("inputs/optical_in_1", "Optical In"), ("inputs/hdmi_arc_1", "HDMI ARC")];

    public void Start()
    {
        _cli.Start();
        _telnet.Start();
        _upnp.Start();
        _ = AcceptAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _cli.Stop();
        lock (_lock) foreach (var c in _connections) c.Client.Dispose();
        await _telnet.DisposeAsync();
        _upnp.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _cli.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            var connection = new Connection(client);
            lock (_lock) _connections.Add(connection);
            _ = ServeAsync(connection);
        }
    }

    private async Task ServeAsync(Connection connection)
    {
        try
        {
            using var reader = new StreamReader(connection.Client.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                if (line.Length == 0) continue;
                string reply;
                lock (_lock) reply = Handle(line, connection);
                await connection.SendAsync(reply);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_lock) _connections.Remove(connection);
            connection.Client.Dispose();
        }
    }

    /// <summary>Runs one CLI line against the state and returns the JSON reply.</summary>
    internal string Handle(string line, Connection? connection)
    {
        if (!line.StartsWith("heos://", StringComparison.Ordinal))
            return Reply("", false, "eid=1&text=Unrecognized Command");
        var rest = line[7..];
        var query = rest.IndexOf('?');
        var command = query < 0 ? rest : rest[..query];
        var args = new Dictionary<string, string>();
        if (query >= 0)
            foreach (var pair in rest[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                args[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }

        var result = Run(command, args, connection);
        return Reply(command, result.Ok, result.Message, result.Payload);
    }

    private sealed record Result(bool Ok, string Message, JsonNode? Payload = null);

    private static Result Fail(int eid, string text) => new(false, $"eid={eid}&text={text}");

    private static Result InvalidId => Fail(2, "ID Not Valid");

    private static Result InvalidArgs => Fail(3, "Invalid Arguments");

    private Result Run(string command, Dictionary<string, string> a, Connection? connection)
    {
        PlayerState? player = a.TryGetValue("pid", out var pidText) && long.TryParse(pidText, out var pid)
            ? Players.FirstOrDefault(p => p.Pid == pid) : null;
        var needsPlayer = command.StartsWith("player/", StringComparison.Ordinal) && command != "player/get_players"
            || command is "browse/play_stream" or "browse/play_input" or "browse/add_to_queue";
        if (needsPlayer && player is null) return InvalidId;
        var echo = string.Join("&", a.Where(kv => kv.Key != "pw").Select(kv => $"{kv.Key}={Escape(kv.Value)}"));

        switch (command)
        {
            case "system/heart_beat":
                return new(true, "");
            case "system/register_for_change_events":
                if (connection is null || a.GetValueOrDefault("enable") is not ("on" or "off")) return InvalidArgs;
                connection.Registered = a["enable"] == "on";
                return new(true, echo);
            case "system/check_account":
                return new(true, SignedInAccount is null ? "signed_out" : $"signed_in&un={Escape(SignedInAccount)}");
            case "system/sign_in":
                // Sign-in is checked only against the configured AccountName and AccountPassword,
                // with no call to the HEOS account service that a real device uses.
                if (a.GetValueOrDefault("un") != _options.AccountName || a.GetValueOrDefault("pw") != _options.AccountPassword)
                    return Fail(6, "Invalid credentials");
                SignedInAccount = _options.AccountName;
                return new(true, $"signed_in&un={Escape(SignedInAccount)}");
            case "system/sign_out":
                SignedInAccount = null;
                return new(true, "signed_out");

            case "player/get_players":
                return new(true, "", new JsonArray(Players.Select(PlayerJson).ToArray<JsonNode?>()));
            case "player/get_player_info":
                return new(true, echo, PlayerJson(player!));
            case "player/get_volume":
                return new(true, $"pid={player!.Pid}&level={player.Volume}");
            case "player/set_volume":
                if (!int.TryParse(a.GetValueOrDefault("level"), out var level) || level is < 0 or > 100) return InvalidArgs;
                player!.Volume = level;
                VolumeChanged(player);
                return new(true, echo);
            case "player/volume_up":
            case "player/volume_down":
                if (!int.TryParse(a.GetValueOrDefault("step", "5"), out var step) || step is < 1 or > 10) return InvalidArgs;
                player!.Volume = Math.Clamp(player.Volume + (command.EndsWith("up") ? step : -step), 0, 100);
                VolumeChanged(player);
                return new(true, echo);
            case "player/get_mute":
                return new(true, $"pid={player!.Pid}&state={(player.Mute ? "on" : "off")}");
            case "player/set_mute":
                if (a.GetValueOrDefault("state") is not ("on" or "off")) return InvalidArgs;
                player!.Mute = a["state"] == "on";
                VolumeChanged(player);
                return new(true, echo);
            case "player/toggle_mute":
                player!.Mute = !player.Mute;
                VolumeChanged(player);
                return new(true, echo);
            case "player/get_play_state":
                return new(true, $"pid={player!.Pid}&state={player.PlayState}");
            case "player/set_play_state":
                if (a.GetValueOrDefault("state") is not ("play" or "pause" or "stop")) return InvalidArgs;
                if (player!.CurrentQid == 0 && player.Stream is null) return Fail(9, "Nothing to play");
                player.PlayState = a["state"];
                Broadcast("event/player_state_changed", $"pid={player.Pid}&state={player.PlayState}");
                return new(true, echo);
            case "player/play_next":
            case "player/play_previous":
                if (player!.CurrentQid == 0) return Fail(9, "Not playing from the queue");
                var next = player.CurrentQid + (command.EndsWith("next") ? 1 : -1);
                if (next < 1 || next > player.Queue.Count) return Fail(9, "No track in that direction");
                PlayQueue(player, next);
                return new(true, echo);
            case "player/get_now_playing_media":
                return new(true, echo, NowPlayingJson(player!));
            case "player/get_play_mode":
                return new(true, $"pid={player!.Pid}&repeat={player.Repeat}&shuffle={(player.Shuffle ? "on" : "off")}");
            case "player/set_play_mode":
                var repeat = a.GetValueOrDefault("repeat", player!.Repeat);
                var shuffle = a.GetValueOrDefault("shuffle", player.Shuffle ? "on" : "off");
                if (repeat is not ("off" or "on_one" or "on_all") || shuffle is not ("on" or "off")) return InvalidArgs;
                if (repeat != player.Repeat) Broadcast("event/repeat_mode_changed", $"pid={player.Pid}&repeat={repeat}");
                if ((shuffle == "on") != player.Shuffle) Broadcast("event/shuffle_mode_changed", $"pid={player.Pid}&shuffle={shuffle}");
                player.Repeat = repeat;
                player.Shuffle = shuffle == "on";
                return new(true, echo);
            case "player/get_queue":
                var (from, to) = Range(a, 0, 99);
                return new(true, echo, new JsonArray(player!.Queue.Select((t, i) => (t, i)).Where(x => x.i >= from && x.i <= to)
                    .Select(x => (JsonNode?)new JsonObject
                    {
                        ["song"] = x.t.Song, ["album"] = x.t.Album, ["artist"] = x.t.Artist, ["image_url"] = "",
                        ["qid"] = x.i + 1, ["mid"] = x.t.MediaId, ["album_id"] = "",
                    }).ToArray()));
            case "player/play_queue":
                if (!int.TryParse(a.GetValueOrDefault("qid"), out var qid) || qid < 1 || qid > player!.Queue.Count) return InvalidArgs;
                PlayQueue(player, qid);
                return new(true, echo);
            case "player/remove_from_queue":
                var qids = (a.GetValueOrDefault("qid") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(q => int.TryParse(q, out var n) ? n : -1).ToArray();
                if (qids.Length == 0 || qids.Any(q => q < 1 || q > player!.Queue.Count)) return InvalidArgs;
                foreach (var q in qids.Distinct().OrderByDescending(q => q))
                {
                    player!.Queue.RemoveAt(q - 1);
                    if (player.CurrentQid == q) { player.CurrentQid = 0; player.PlayState = "stop"; }
                    else if (player.CurrentQid > q) player.CurrentQid--;
                }
                QueueChanged(player!);
                return new(true, echo);
            case "player/move_queue_item":
                if (!int.TryParse(a.GetValueOrDefault("sqid"), out var sqid) || !int.TryParse(a.GetValueOrDefault("dqid"), out var dqid)
                    || sqid < 1 || dqid < 1 || sqid > player!.Queue.Count || dqid > player.Queue.Count) return InvalidArgs;
                var playing = player.CurrentQid > 0 ? player.Queue[player.CurrentQid - 1] : null;
                var moved = player.Queue[sqid - 1];
                player.Queue.RemoveAt(sqid - 1);
                player.Queue.Insert(dqid - 1, moved);
                if (playing is not null) player.CurrentQid = player.Queue.IndexOf(playing) + 1;
                QueueChanged(player);
                return new(true, echo);
            case "player/clear_queue":
                player!.Queue.Clear();
                if (player.CurrentQid > 0) { player.CurrentQid = 0; player.PlayState = "stop"; NowPlayingChanged(player); }
                QueueChanged(player);
                return new(true, echo);

            case "browse/get_music_sources":
                return new(true, "", new JsonArray(
                    Source("TuneIn", "music_service", TuneIn), Source("Local Music", "heos_server", LocalMusic),
                    Source("Playlists", "heos_service", Playlists), Source("History", "heos_service", History),
                    Source("AUX Input", "heos_service", Inputs), Source("Favorites", "heos_service", Favorites)));
            case "browse/browse":
                return Browse(a, echo);
            case "browse/get_search_criteria":
                if (a.GetValueOrDefault("sid") is not ("3" or "1024")) return InvalidId;
                return new(true, echo, a["sid"] == "3"
                    ? new JsonArray(Criteria("Station", 3))
                    : new JsonArray(Criteria("Artist", 1), Criteria("Album", 2), Criteria("Track", 3)));
            case "browse/search":
                return Search(a, echo);
            case "browse/play_stream":
                if (a.TryGetValue("url", out var url))
                {
                    if (!Uri.TryCreate(url, UriKind.Absolute, out _)) return InvalidArgs;
                    PlayStream(player!, 0, url, url);
                    return new(true, echo);
                }
                if (!long.TryParse(a.GetValueOrDefault("sid"), out var sid) || a.GetValueOrDefault("mid") is not { Length: > 0 } mid) return InvalidArgs;
                var station = Stations.Concat(FavoriteStations).FirstOrDefault(s => s.Mid == mid);
                if (station.Mid is null) return InvalidId;
                PlayStream(player!, sid, station.Mid, station.Name);
                return new(true, echo);
            case "browse/play_input":
                var input = InputList.FirstOrDefault(i => i.Mid == a.GetValueOrDefault("input"));
                if (input.Mid is null) return Fail(9, "Input not available");
                PlayStream(player!, Inputs, input.Mid, input.Name);
                return new(true, echo);
            case "browse/add_to_queue":
                return AddToQueue(player!, a, echo);
            case "player/save_queue":
                if (a.GetValueOrDefault("name") is not { Length: > 0 } name || player!.Queue.Count == 0) return InvalidArgs;
                SavedPlaylists.Add((name, player.Queue.ToArray()));
                return new(true, echo);

            case "group/get_groups":
                return new(true, "", new JsonArray(Groups.Select(g => (JsonNode?)new JsonObject
                {
                    ["name"] = string.Join(" + ", g.Select(id => Players.First(p => p.Pid == id).Name)),
                    ["gid"] = g[0],
                    ["players"] = new JsonArray(g.Select((id, i) => (JsonNode?)new JsonObject
                    {
                        ["name"] = Players.First(p => p.Pid == id).Name, ["pid"] = id, ["role"] = i == 0 ? "leader" : "member",
                    }).ToArray()),
                }).ToArray()));
            case "group/set_group":
                var ids = (a.GetValueOrDefault("pid") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => long.TryParse(x, out var v) ? v : -1).Distinct().ToArray();
                if (ids.Length == 0 || ids.Any(id => Players.All(p => p.Pid != id))) return InvalidId;
                Groups.RemoveAll(g => g[0] == ids[0] || g.Any(ids.Contains));
                if (ids.Length > 1) Groups.Add(ids);
                Broadcast("event/groups_changed", "");
                return new(true, ids.Length > 1 ? $"gid={ids[0]}&{echo}" : echo);
        }
        return Fail(1, "Unrecognized Command");
    }

    private Result Browse(Dictionary<string, string> a, string echo)
    {
        if (!long.TryParse(a.GetValueOrDefault("sid"), out var sid)) return InvalidArgs;
        var cid = a.GetValueOrDefault("cid");
        // History here lists played stations directly, and PlayStream adds only stations played
        // under the TuneIn or Favorites ids, while HEOS history is browsed through separate track
        // and station containers.
        IEnumerable<JsonObject> items = sid switch
        {
            TuneIn => Stations.Select(s => StationJson(s.Mid, s.Name)),
            Favorites => FavoriteStations.Select(s => StationJson(s.Mid, s.Name)),
            History => HistoryItems.Select(s => StationJson(s.Mid, s.Name)),
            Inputs => InputList.Select(i => StationJson(i.Mid, i.Name)),
            LocalMusic when cid is null => Albums.Select(al => ContainerJson(al.Cid, al.Name, "album", al.Artist)),
            LocalMusic => Albums.Where(al => al.Cid == cid).SelectMany(al => al.Tracks).Select(SongJson),
            Playlists when cid is null => SavedPlaylists.Select((p, i) => ContainerJson($"playlist:{i + 1}", p.Name, "playlist", "")),
            Playlists => SavedPlaylists.Where((p, i) => $"playlist:{i + 1}" == cid).SelectMany(p => p.Tracks).Select(SongJson),
            _ => null!,
        };
        if (items is null) return InvalidId;
        var list = items.ToList();
        var (from, to) = Range(a, 0, list.Count - 1);
        return new(true, $"{echo}&returned={Math.Max(0, Math.Min(to, list.Count - 1) - from + 1)}&count={list.Count}",
            new JsonArray(list.Where((_, i) => i >= from && i <= to).Select(i => (JsonNode?)i).ToArray()));
    }

    private Result Search(Dictionary<string, string> a, string echo)
    {
        var text = a.GetValueOrDefault("search") ?? "";
        if (text.Length == 0 || !int.TryParse(a.GetValueOrDefault("scid"), out var scid)) return InvalidArgs;
        IEnumerable<JsonObject> found = (a.GetValueOrDefault("sid"), scid) switch
        {
            ("3", 3) => Stations.Where(s => Has(s.Name)).Select(s => StationJson(s.Mid, s.Name)),
            ("1024", 1) => Albums.Where(al => Has(al.Artist)).DistinctBy(al => al.Artist)
                .Select(al => ContainerJson("artist:" + al.Artist, al.Artist, "artist", al.Artist)),
            ("1024", 2) => Albums.Where(al => Has(al.Name)).Select(al => ContainerJson(al.Cid, al.Name, "album", al.Artist)),
            ("1024", 3) => Albums.SelectMany(al => al.Tracks).Where(t => Has(t.Song)).Select(SongJson),
            _ => null!,
        };
        if (found is null) return InvalidId;
        var list = found.ToList();
        var (from, to) = Range(a, 0, list.Count - 1);
        return new(true, $"{echo}&count={list.Count}", new JsonArray(list.Where((_, i) => i >= from && i <= to).Select(i => (JsonNode?)i).ToArray()));

        bool Has(string value) => value.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    private Result AddToQueue(PlayerState player, Dictionary<string, string> a, string echo)
    {
        var cid = a.GetValueOrDefault("cid");
        var mid = a.GetValueOrDefault("mid");
        if (!int.TryParse(a.GetValueOrDefault("aid"), out var aid) || aid is < 1 or > 4) return InvalidArgs;
        var container = Albums.Where(al => al.Cid == cid).SelectMany(al => al.Tracks)
            .Concat(SavedPlaylists.Where((p, i) => $"playlist:{i + 1}" == cid).SelectMany(p => p.Tracks))
            .Concat(Albums.Where(al => "artist:" + al.Artist == cid).SelectMany(al => al.Tracks)).ToArray();
        var tracks = string.IsNullOrEmpty(mid) ? container : container.Where(t => t.MediaId == mid).ToArray();
        if (tracks.Length == 0 && !string.IsNullOrEmpty(mid))
            tracks = Albums.SelectMany(al => al.Tracks).Where(t => t.MediaId == mid).ToArray();
        if (tracks.Length == 0) return InvalidId;

        if (aid == 4) { player.Queue.Clear(); player.CurrentQid = 0; }
        var insertAt = aid is 1 or 2 && player.CurrentQid > 0 ? player.CurrentQid : player.Queue.Count;
        player.Queue.InsertRange(insertAt, tracks);
        QueueChanged(player);
        if (aid is 1 or 4) PlayQueue(player, insertAt + 1);
        return new(true, echo);
    }

    private void PlayQueue(PlayerState player, int qid)
    {
        player.Stream = null;
        player.CurrentQid = qid;
        player.PlayState = "play";
        Broadcast("event/player_state_changed", $"pid={player.Pid}&state=play");
        NowPlayingChanged(player);
    }

    private void PlayStream(PlayerState player, long sid, string mid, string name)
    {
        player.Stream = (sid, mid, name);
        player.CurrentQid = 0;
        player.PlayState = "play";
        if (sid is TuneIn or Favorites && HistoryItems.All(h => h.Mid != mid)) HistoryItems.Insert(0, (mid, name));
        Broadcast("event/player_state_changed", $"pid={player.Pid}&state=play");
        NowPlayingChanged(player);
    }

    private void VolumeChanged(PlayerState player)
        => Broadcast("event/player_volume_changed", $"pid={player.Pid}&level={player.Volume}&mute={(player.Mute ? "on" : "off")}");

    private void NowPlayingChanged(PlayerState player) => Broadcast("event/player_now_playing_changed", $"pid={player.Pid}");

    private void QueueChanged(PlayerState player) => Broadcast("event/player_queue_changed", $"pid={player.Pid}");

    /// <summary>Sends an event line to every connection registered for change events.</summary>
    private void Broadcast(string command, string message)
    {
        var line = Reply(command, null, message);
        foreach (var c in _connections.Where(c => c.Registered)) _ = c.SendAsync(line);
    }

    internal void Rename(long pid, string name)
    {
        lock (_lock)
        {
            Players.First(p => p.Pid == pid).Name = name;
            Broadcast("event/players_changed", "");
        }
    }

    private JsonObject NowPlayingJson(PlayerState player)
    {
        if (player.Stream is { } s)
            return new JsonObject
            {
                ["type"] = "station", ["song"] = s.Name, ["station"] = s.Name, ["album"] = "", ["artist"] = "",
                ["image_url"] = "", ["mid"] = s.Mid, ["sid"] = s.Sid,
            };
        if (player.CurrentQid > 0)
        {
            var t = player.Queue[player.CurrentQid - 1];
            return new JsonObject
            {
                ["type"] = "song", ["song"] = t.Song, ["album"] = t.Album, ["artist"] = t.Artist, ["image_url"] = "",
                ["mid"] = t.MediaId, ["qid"] = player.CurrentQid, ["sid"] = LocalMusic,
            };
        }
        return new JsonObject();
    }

    /// <summary>
    /// Every player reports the fixed firmware version 3.34.620, a wired network and lineout 0, and
    /// never a gid, even when Groups holds that player; a HEOS device reports its own firmware,
    /// connection and line-out setting and adds a gid for a grouped player.
    /// </summary>
    private static JsonObject PlayerJson(PlayerState p) => new()
    {
        ["name"] = p.Name, ["pid"] = p.Pid, ["model"] = p.Model, ["version"] = "3.34.620", ["ip"] = p.Ip,
        ["network"] = "wired", ["lineout"] = 0,
    };

    private static JsonObject Source(string name, string type, long sid) => new()
        { ["name"] = name, ["image_url"] = "", ["type"] = type, ["sid"] = sid, ["available"] = "true" };

    private static JsonObject Criteria(string name, int scid) => new() { ["name"] = name, ["scid"] = scid, ["wildcard"] = "no" };

    private static JsonObject StationJson(string mid, string name) => new()
        { ["container"] = "no", ["playable"] = "yes", ["type"] = "station", ["name"] = name, ["image_url"] = "", ["mid"] = mid };

    private static JsonObject ContainerJson(string cid, string name, string type, string artist) => new()
        { ["container"] = "yes", ["playable"] = "yes", ["type"] = type, ["name"] = name, ["image_url"] = "", ["cid"] = cid, ["artist"] = artist };

    private static JsonObject SongJson(Track t) => new()
    {
        ["container"] = "no", ["playable"] = "yes", ["type"] = "song", ["name"] = t.Song, ["image_url"] = "",
        ["artist"] = t.Artist, ["album"] = t.Album, ["mid"] = t.MediaId,
    };

    private static (int From, int To) Range(Dictionary<string, string> a, int from, int to)
    {
        var parts = a.GetValueOrDefault("range")?.Split(',');
        return parts is { Length: 2 } && int.TryParse(parts[0], out var f) && int.TryParse(parts[1], out var t) ? (f, t) : (from, to);
    }

    private static string Escape(string value) => value.Replace("%", "%25").Replace("&", "%26").Replace("=", "%3D");

    private static string Reply(string command, bool? ok, string message, JsonNode? payload = null)
    {
        var heos = new JsonObject { ["command"] = command };
        if (ok is { } success) heos["result"] = success ? "success" : "fail";
        heos["message"] = message;
        var reply = new JsonObject { ["heos"] = heos };
        if (payload is not null) reply["payload"] = payload;
        return reply.ToJsonString();
    }

    internal sealed class Connection(TcpClient client)
    {
        private readonly SemaphoreSlim _write = new(1, 1);
        public TcpClient Client { get; } = client;
        public bool Registered { get; set; }

        public async Task SendAsync(string line)
        {
            await _write.WaitAsync();
            try { await Client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(line + "\r\n")); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            finally { _write.Release(); }
        }
    }
}
