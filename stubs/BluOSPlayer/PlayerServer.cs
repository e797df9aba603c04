// Stand-in for a BluOS player (a device): the player's HTTP API on 127.0.0.1 and the state behind it (volume, transport,
// queue, presets, inputs, music library, grouping, settings). /Status long-polls on its etag; /Play?url=http://... makes
// the player fetch that URL itself (loopback URLs only). Given an mDNS port it also answers mDNS browse queries on 127.0.0.1.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Xml.Linq;
using Makaretu.Dns;

namespace BluOSPlayer;

public sealed class PlayerServer : IAsyncDisposable
{
    private sealed record Track(int File, string Title, string Artist, string Album, int Seconds);
    private sealed record Song(string Title, string Artist, string Album, string Service, int Seconds, string SongId);
    private sealed record Input(string Id, string Name, string Url, string Image);

    private static readonly Track[] Library =
    [
        new(1, "So What", "Miles Davis", "Kind of Blue", 562),
        new(2, "Freddie Freeloader", "Miles Davis", "Kind of Blue", 589),
        new(3, "Blue in Green", "Miles Davis", "Kind of Blue", 337),
        new(4, "Take Five", "The Dave Brubeck Quartet", "Time Out", 324),
        new(5, "Blue Rondo a la Turk", "The Dave Brubeck Quartet", "Time Out", 403),
    ];
    private static readonly (string Id, string Name)[] Stations = [("s24", "Jazz24"), ("s13", "Radio Paradise")];
    private static readonly Input[] Inputs =
    [
        new("input0", "Analog Input", "Capture:hw:1,0/1/25/2?id=input0", "/images/capture/ic_analog.png"),
        new("input1", "Optical Input", "Capture:hw:2,0/1/25/2?id=input1", "/images/capture/ic_opticalinput.png"),
        new("input2", "HDMI ARC", "Capture:hw:3,0/1/25/2?id=input2", "/images/capture/ic_tv.png"),
        new("input3", "Bluetooth", "Capture:bluez:bluetooth?id=input3", "/images/capture/ic_bluetooth.png"),
    ];
    private static readonly (int Id, string Name, string Url, string Image)[] Presets =
    [
        (1, "Jazz24", "TuneIn:s24", "/Artwork?service=TuneIn&id=s24"),
        (2, "Kind of Blue", "LocalMusic:album/Kind of Blue", "/Artwork?service=LocalMusic&album=Kind%20of%20Blue"),
    ];
    // A 1x1 transparent PNG served for every /Artwork request.
    private static readonly byte[] Artwork = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly object _gate = new();
    private readonly HttpListener _listener = new();
    private readonly int _port;
    private readonly XElement _settings;
    private readonly List<Song> _queue = [];
    private readonly List<string> _slaves = [];
    private readonly List<string> _savedPlaylists = [];
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _fetch;
    private Task _loop = Task.CompletedTask, _mdnsLoop = Task.CompletedTask;
    private UdpClient? _mdns;
    private int _etag = 1, _pid = 1, _song;
    private double _db = -40;
    private bool _mute, _shuffle;
    private int _repeat = 2;
    private string _state = "stop", _service = "", _title1 = "", _title2 = "", _title3 = "", _image = "", _streamUrl = "", _inputId = "", _stationId = "";
    private double _secsAtStart;
    private DateTime _startedAt = DateTime.UtcNow;
    private string? _master;

    private PlayerServer(int port, string name, string mac)
    {
        _port = port;
        Name = name;
        MacAddress = mac;
        _settings = XElement.Parse("""
            <settings>
              <menuGroup id="player" displayName="Player" url="/Name">
                <setting id="nodename" name="nodename" class="text" displayName="Player name" value="" pattern="[^/\\]+"/>
              </menuGroup>
              <menuGroup id="audio" displayName="Audio" url="/audiomodes">
                <setting id="eq-switch" name="eq-switch" url="/setting" class="boolean" displayName="Tone controls" value="OFF"/>
                <setting id="eq-bass" name="eq-bass" url="/setting" class="range" displayName="Bass" value="0"><value min="-6" max="6" step="0.5" units="dB"/><dependsOn name="eq-switch" value="ON"/></setting>
                <setting id="eq-treble" name="eq-treble" url="/setting" class="range" displayName="Treble" value="0"><value min="-6" max="6" step="0.5" units="dB"/><dependsOn name="eq-switch" value="ON"/></setting>
                <setting id="balance" name="balance" url="/alsa_setting" class="range" displayName="Balance" value="0"><value min="-1" max="1" step="0.1"/></setting>
                <setting id="eq-dirac" name="eq-dirac" url="/alsa_setting" class="list" displayName="Dirac Live" value="0"><value name="0" displayName="Off"/><value name="1" displayName="Dirac filter 1"/><value name="2" displayName="Dirac filter 2"/></setting>
                <setting id="replayGain" name="replayGain" class="list" displayName="Replay gain" value="off"><value name="off" displayName="Off"/><value name="track" displayName="Track"/><value name="album" displayName="Album"/></setting>
                <setting id="volumeLimits" name="volumeLimits" class="dual-range" displayName="Volume limits" value="-80,0"><value min="-80" max="0" step="1" units="dB" minRange="10"/></setting>
                <setting id="crossfade" name="crossfade" url="/setting" class="boolean" displayName="Crossfade" value="OFF"/>
              </menuGroup>
              <menuGroup id="network" displayName="Network">
                <setting id="wifi" name="wifi" displayName="Wi-Fi"><webview url="/wificfg"/></setting>
              </menuGroup>
            </settings>
            """);
    }

    public string Name { get; private set; }
    public string MacAddress { get; }
    public int Port => _port;

    /// <summary>Starts the player; with an mDNS port it also answers mDNS queries for _musc._tcp.local on 127.0.0.1:mdnsPort.</summary>
    public static PlayerServer Start(int port, string name = "Living Room", string mac = "90:56:82:00:00:01", int? mdnsPort = null)
    {
        var server = new PlayerServer(port, name, mac);
        server._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        server._listener.Start();
        server._loop = server.Listen();
        if (mdnsPort is { } udpPort)
        {
            server._mdns = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            server._mdnsLoop = server.AnswerMdns(server._mdns);
        }
        return server;
    }

    private async Task AnswerMdns(UdpClient udp)
    {
        var service = new DomainName("_musc._tcp.local");
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (!_listener.IsListening || e is ObjectDisposedException)
            {
                return;
            }

            var query = new Message();
            try
            {
                query.Read(received.Buffer, 0, received.Buffer.Length);
            }
            catch (Exception)
            {
                continue;
            }

            if (!query.IsQuery || !query.Questions.Any(q => q.Name == service && q.Type is DnsType.PTR or DnsType.ANY))
                continue;
            var instance = DomainName.Join(new DomainName(Name.Replace('.', ' ')), service);
            var target = new DomainName($"bluos-{_port}.local");
            var answer = query.CreateResponse();
            answer.Answers.Add(new PTRRecord { Name = service, DomainName = instance });
            answer.AdditionalRecords.Add(new SRVRecord { Name = instance, Port = (ushort)_port, Target = target });
            answer.AdditionalRecords.Add(new ARecord { Name = target, Address = IPAddress.Loopback });
            await udp.SendAsync(answer.ToByteArray(), received.RemoteEndPoint).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Close();
        _mdns?.Dispose();
        await _mdnsLoop.ConfigureAwait(false);
        _fetch?.Cancel();
        await _loop.ConfigureAwait(false);
    }

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (!_listener.IsListening || e is ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (code, body, type) = await Answer(context.Request.Url!.AbsolutePath, context.Request.QueryString).ConfigureAwait(false);
            response.StatusCode = code;
            response.ContentType = type;
            await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"<error>{e.Message}</error>")).ConfigureAwait(false);
        }
        finally
        {
            response.Close();
        }
    }

    private static (int, byte[], string) Xml(XElement element, int code = 200) => (code, Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting)), "text/xml");

    private static (int, byte[], string) Error(int code, string message) => Xml(new XElement("error", message), code);

    private async Task<(int, byte[], string)> Answer(string path, NameValueCollection q)
    {
        if (path == "/Status")
        {
            Task changed;
            lock (_gate) changed = _changed.Task;
            // Long poll: a caller that already holds the current etag waits for the next change.
            if (q["etag"] == _etag.ToString(CultureInfo.InvariantCulture) && int.TryParse(q["timeout"], out var timeout))
                await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(timeout))).ConfigureAwait(false);
            lock (_gate) return Xml(Status());
        }

        if (path == "/Artwork")
            return (200, Artwork, "image/png");

        if (path is "/AddSlave" or "/RemoveSlave")
            return await Group(path == "/AddSlave", q["slave"] ?? "", q["port"] ?? "11000").ConfigureAwait(false);

        lock (_gate)
        {
            var result = Command(path, q);
            var readOnly = path is "/SyncStatus" or "/_master" or "/Presets" or "/Playlist" or "/Browse" or "/RadioBrowse" or "/Settings" or "/Services"
                || path == "/Volume" && q.Count == 0;
            if (result.Item1 == 200 && !readOnly)
                Changed();
            return result;
        }
    }

    private (int, byte[], string) Command(string path, NameValueCollection q)
    {
        switch (path)
        {
            case "/SyncStatus":
                return Xml(new XElement("SyncStatus", new XAttribute("name", Name), new XAttribute("brand", "Bluesound"), new XAttribute("modelName", "NODE"),
                    new XAttribute("model", "N130"), new XAttribute("mac", MacAddress), new XAttribute("etag", _etag), new XAttribute("volume", Percentage),
                    _master is null ? null : new XElement("master", new XAttribute("port", _master.Split(':')[1]), _master.Split(':')[0]),
                    _slaves.Select(slave => new XElement("slave", new XAttribute("id", slave.Split(':')[0]), new XAttribute("port", slave.Split(':')[1])))));
            case "/_master":
                // Stand-in only: a master tells the player it joined (host:port) or left (empty) its group.
                _master = string.IsNullOrEmpty(q["master"]) ? null : q["master"];
                return Xml(new XElement("ok"));
            case "/Volume":
                if (q["level"] is { } level) _db = Math.Clamp(double.Parse(level, CultureInfo.InvariantCulture) * 0.8 - 80, -80, 0);
                if (q["abs_db"] is { } absolute) _db = Math.Clamp(double.Parse(absolute, CultureInfo.InvariantCulture), -80, 0);
                if (q["db"] is { } delta) _db = Math.Clamp(Math.Round((_db + double.Parse(delta, CultureInfo.InvariantCulture)) * 2) / 2, -80, 0);
                if (q["mute"] is { } mute) _mute = mute == "1";
                return Xml(new XElement("volume", new XAttribute("db", _db), new XAttribute("mute", _mute ? 1 : 0), Percentage));
            case "/Play":
                if (q["seek"] is { } seek) Begin(_state, double.Parse(seek, CultureInfo.InvariantCulture));
                else if (q["id"] is { } id) return PlaySong(int.Parse(id, CultureInfo.InvariantCulture));
                else if (q["inputId"] is { } inputId)
                {
                    if (Inputs.FirstOrDefault(input => input.Id == inputId) is not { } input) return Error(404, "Unknown input");
                    SelectInput(input);
                }
                else if (q["url"] is { } url) return PlayUrl(url);
                else if (_state == "pause") Begin(_service == "LocalMusic" ? "play" : "stream", Seconds);
                else if (_state == "stop" && _queue.Count > 0) return PlaySong(_song);
                return Xml(new XElement("state", _state));
            case "/Pause":
                if (_state is "play" or "stream") Begin("pause", Seconds);
                return Xml(new XElement("state", _state));
            case "/Stop":
                Begin("stop", 0);
                return Xml(new XElement("state", _state));
            case "/Skip":
            case "/Back":
                if (_queue.Count == 0 || _service != "LocalMusic") return Error(400, "Nothing to skip");
                var next = path == "/Skip" ? (_song + 1) % _queue.Count : Seconds > 4 ? _song : Math.Max(0, _song - 1);
                PlaySong(next);
                return Xml(new XElement("id", _song));
            case "/Shuffle":
                _shuffle = q["state"] == "1";
                return Xml(new XElement("playlist", new XAttribute("shuffle", _shuffle ? 1 : 0), new XAttribute("length", _queue.Count)));
            case "/Repeat":
                _repeat = int.Parse(q["state"] ?? "2", CultureInfo.InvariantCulture);
                return Xml(new XElement("playlist", new XAttribute("repeat", _repeat), new XAttribute("length", _queue.Count)));
            case "/Presets":
                return Xml(new XElement("presets", Presets.Select(p => new XElement("preset", new XAttribute("id", p.Id), new XAttribute("name", p.Name), new XAttribute("url", p.Url), new XAttribute("image", p.Image)))));
            case "/Preset":
                if (Presets.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == q["id"]) is not { Name: not null } preset) return Error(404, "No such preset");
                if (preset.Url.StartsWith("TuneIn:", StringComparison.Ordinal)) PlayUrl(preset.Url);
                else { _queue.Clear(); Enqueue(Library.Where(t => "LocalMusic:album/" + t.Album == preset.Url), true); }
                return Xml(new XElement("loadedpreset", preset.Id));
            case "/Playlist":
                var start = int.TryParse(q["start"], out var s) ? s : 0;
                var end = int.TryParse(q["end"], out var e) ? e : _queue.Count - 1;
                return Xml(new XElement("playlist", new XAttribute("name", "Queue"), new XAttribute("length", _queue.Count), new XAttribute("id", _pid),
                    _queue.Select((song, i) => (song, i)).Where(x => x.i >= start && x.i <= end).Select(x => new XElement("song", new XAttribute("id", x.i), new XAttribute("service", x.song.Service),
                        new XElement("title", x.song.Title), new XElement("art", x.song.Artist), new XElement("alb", x.song.Album)))));
            case "/Move":
                if (!TryIndex(q["old"], out var from) || !TryIndex(q["new"], out var to)) return Error(400, "Bad position");
                var moved = _queue[from];
                _queue.RemoveAt(from);
                _queue.Insert(to, moved);
                _song = _song == from ? to : _song;
                _pid++;
                return Xml(new XElement("moved"));
            case "/Delete":
                if (!TryIndex(q["id"], out var index)) return Error(400, "Bad id");
                _queue.RemoveAt(index);
                if (index < _song) _song--;
                _pid++;
                return Xml(new XElement("deleted"));
            case "/Clear":
                _queue.Clear();
                _song = 0;
                _pid++;
                if (_service == "LocalMusic") { _service = _title1 = _title2 = _title3 = ""; Begin("stop", 0); }
                return Xml(new XElement("playlist", new XAttribute("length", 0)));
            case "/Save":
                if (string.IsNullOrWhiteSpace(q["name"])) return Error(400, "Missing name");
                _savedPlaylists.Add(q["name"]!);
                return Xml(new XElement("saved", new XAttribute("name", q["name"]!), new XAttribute("entries", _queue.Count)));
            case "/Add":
                var songs = Library.Where(t => q["file"] == t.File.ToString(CultureInfo.InvariantCulture) || q["album"] == t.Album || q["artist"] == t.Artist).ToArray();
                if (songs.Length == 0) return Error(404, "Nothing to add");
                Enqueue(songs, q["playnow"] == "1");
                return Xml(new XElement("addsong", new XAttribute("length", _queue.Count)));
            case "/RadioBrowse" when q["service"] == "Capture":
                return Xml(new XElement("radiotime", new XAttribute("service", "Capture"),
                    Inputs.Select(input => new XElement("item", new XAttribute("id", input.Id), new XAttribute("text", input.Name), new XAttribute("URL", input.Url), new XAttribute("image", input.Image), new XAttribute("type", "audio")))));
            case "/Browse":
                return Browse(q["key"] ?? "", q["q"]);
            case "/Services":
                return Xml(new XElement("services", new[] { "LocalMusic", "TuneIn", "Spotify", "Capture" }.Select(name => new XElement("service", new XAttribute("name", name)))));
            case "/Settings":
                _settings.Descendants("setting").Single(x => (string?)x.Attribute("id") == "nodename").SetAttributeValue("value", Name);
                return Xml(_settings);
            case "/setting":
            case "/alsa_setting":
            case "/audiomodes":
            case "/Name":
                return ChangeSettings(path, q);
            default:
                return Error(404, "Unknown request");
        }
    }

    private XElement Status() => new("status", new XAttribute("etag", _etag),
        new XElement("state", _state), new XElement("service", _service), new XElement("title1", _title1), new XElement("title2", _title2), new XElement("title3", _title3),
        new XElement("artist", _service == "LocalMusic" ? _title2 : ""), new XElement("album", _service == "LocalMusic" ? _title3 : ""), new XElement("image", _image),
        new XElement("volume", Percentage), new XElement("db", _db), new XElement("mute", _mute ? 1 : 0), new XElement("shuffle", _shuffle ? 1 : 0), new XElement("repeat", _repeat),
        new XElement("secs", (int)Seconds), new XElement("totlen", _service == "LocalMusic" && _queue.Count > 0 ? _queue[_song].Seconds : null),
        new XElement("song", _song), new XElement("pid", _pid), new XElement("streamUrl", _streamUrl), new XElement("songid", _service == "LocalMusic" && _queue.Count > 0 ? _queue[_song].SongId : ""),
        new XElement("trackstationid", _stationId), new XElement("inputId", _inputId), new XElement("artistid", _service == "LocalMusic" ? _title2 : ""));

    private int Percentage => (int)Math.Round((_db + 80) / 80 * 100);

    private double Seconds => _state is "play" or "stream" ? _secsAtStart + (DateTime.UtcNow - _startedAt).TotalSeconds : _secsAtStart;

    private void Begin(string state, double seconds)
    {
        _state = state;
        _secsAtStart = seconds;
        _startedAt = DateTime.UtcNow;
    }

    private void Changed()
    {
        _etag++;
        var changed = _changed;
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.SetResult();
    }

    private bool TryIndex(string? value, out int index) => int.TryParse(value, out index) && index >= 0 && index < _queue.Count;

    private void Enqueue(IEnumerable<Track> tracks, bool playNow)
    {
        var first = _queue.Count;
        _queue.AddRange(tracks.Select(t => new Song(t.Title, t.Artist, t.Album, "LocalMusic", t.Seconds, $"LocalMusic:{t.File}")));
        _pid++;
        if (playNow) PlaySong(first);
    }

    private (int, byte[], string) PlaySong(int index)
    {
        if (index < 0 || index >= _queue.Count) return Error(404, "No such song");
        _fetch?.Cancel();
        var song = _queue[index];
        (_song, _service, _title1, _title2, _title3, _image, _streamUrl, _inputId, _stationId) =
            (index, "LocalMusic", song.Title, song.Artist, song.Album, $"/Artwork?service=LocalMusic&album={Uri.EscapeDataString(song.Album)}", "", "", "");
        Begin("play", 0);
        return Xml(new XElement("state", _state));
    }

    private void SelectInput(Input input)
    {
        _fetch?.Cancel();
        (_service, _title1, _title2, _title3, _image, _streamUrl, _inputId, _stationId) = ("Capture", input.Name, "", "", input.Image, "", input.Id, "");
        Begin("stream", 0);
    }

    private (int, byte[], string) PlayUrl(string url)
    {
        var colon = url.IndexOf(':');
        var scheme = colon > 0 ? url[..colon] : "";
        if (scheme == "Capture" && Inputs.FirstOrDefault(input => input.Url == url) is { } input)
        {
            SelectInput(input);
            return Xml(new XElement("state", _state));
        }

        _fetch?.Cancel();
        if (scheme == "TuneIn" && Stations.FirstOrDefault(station => station.Id == url[(colon + 1)..]) is { Name: not null } station)
            (_service, _title1, _title2, _title3, _image, _streamUrl, _inputId, _stationId) = ("TuneIn", station.Name, "Live radio", "", $"/Artwork?service=TuneIn&id={station.Id}", "", "", station.Id);
        else if (scheme is "http" or "https" && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            (_service, _title1, _title2, _title3, _image, _streamUrl, _inputId, _stationId) = ("URL", Uri.UnescapeDataString(uri.Segments[^1]), uri.Host, "", "", url, "", "");
            Fetch(uri);
        }
        else if (scheme == "Spotify")
            (_service, _title1, _title2, _title3, _image, _streamUrl, _inputId, _stationId) = ("Spotify", "Spotify Connect", "", "", "/Artwork?service=Spotify", "", "", "");
        else
            return Error(400, "Cannot play this URL");
        Begin("stream", 0);
        return Xml(new XElement("state", _state));
    }

    /// <summary>The player streams the URL itself; a fetch that fails stops playback, as on a real player.</summary>
    private void Fetch(Uri uri)
    {
        var cts = _fetch = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                if (!uri.IsLoopback)
                    throw new InvalidOperationException("the stand-in fetches loopback URLs only");
                using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                var buffer = new byte[81920];
                long total = 0;
                for (int read; (read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0;)
                    total += read;
                Console.WriteLine($"BluOS stand-in fetched {total} bytes from {uri}");
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                Console.WriteLine($"BluOS stand-in could not fetch {uri}: {e.Message}");
                lock (_gate)
                {
                    if (_fetch != cts) return;
                    Begin("stop", 0);
                    Changed();
                }
            }
        });
    }

    private (int, byte[], string) Browse(string key, string? query)
    {
        static XElement Item(string text, string? text2 = null, string? browseKey = null, string? playUrl = null, string? type = null, string? image = null) =>
            new("item", new XAttribute("text", text), text2 is null ? null : new XAttribute("text2", text2), browseKey is null ? null : new XAttribute("browseKey", browseKey),
                playUrl is null ? null : new XAttribute("playURL", playUrl), type is null ? null : new XAttribute("type", type), image is null ? null : new XAttribute("image", image));
        static string Add(string field, string value) => $"/Add?playnow=1&service=LocalMusic&{field}={Uri.EscapeDataString(value)}";
        static XElement SongItem(Track t) => Item(t.Title, t.Artist, null, Add("file", t.File.ToString(CultureInfo.InvariantCulture)), "song", $"/Artwork?service=LocalMusic&album={Uri.EscapeDataString(t.Album)}");
        static XElement AlbumItem(string album) => Item(album, Library.First(t => t.Album == album).Artist, "LocalMusic:album/" + album, Add("album", album), "album", $"/Artwork?service=LocalMusic&album={Uri.EscapeDataString(album)}");
        static XElement ArtistItem(string artist) => Item(artist, null, "LocalMusic:artist/" + artist, Add("artist", artist), "artist");
        static XElement StationItem((string Id, string Name) s) => Item(s.Name, "Live radio", null, "/Play?url=" + Uri.EscapeDataString("TuneIn:" + s.Id), "station", $"/Artwork?service=TuneIn&id={s.Id}");
        static XElement Node(string serviceName, string? searchKey, params object[] content) =>
            new("browse", new XAttribute("serviceName", serviceName), searchKey is null ? null : new XAttribute("searchKey", searchKey), content);
        static XElement? Category(string text, IEnumerable<XElement> items) => items.ToArray() is { Length: > 0 } list ? new XElement("category", new XAttribute("text", text), list) : null;

        var albums = Library.Select(t => t.Album).Distinct();
        var artists = Library.Select(t => t.Artist).Distinct();
        var node = key switch
        {
            "" => Node("BluOS", null,
                Item("Library", null, "LocalMusic:", null, "link", "/Artwork?service=LocalMusic"),
                Item("TuneIn", null, "TuneIn:", null, "link", "/Artwork?service=TuneIn"),
                Item("Spotify", null, null, "/Play?url=" + Uri.EscapeDataString("Spotify:connect"), "link", "/Artwork?service=Spotify"),
                Inputs.Select(input => Item(input.Name, null, null, "/Play?url=" + Uri.EscapeDataString(input.Url), "audio", input.Image))),
            "LocalMusic:" => Node("Library", "LocalMusic:search",
                Item("Albums", null, "LocalMusic:albums", null, "link"), Item("Artists", null, "LocalMusic:artists", null, "link"), Item("Songs", null, "LocalMusic:songs", null, "link")),
            "LocalMusic:albums" => Node("Library", null, albums.Select(AlbumItem)),
            "LocalMusic:artists" => Node("Library", null, artists.Select(ArtistItem)),
            "LocalMusic:songs" => Node("Library", null, Library.Select(SongItem)),
            "LocalMusic:search" => Node("Library", null,
                Category("Songs", Library.Where(t => Matches(t.Title, query)).Select(SongItem)),
                Category("Albums", albums.Where(a => Matches(a, query)).Select(AlbumItem)),
                Category("Artists", artists.Where(a => Matches(a, query)).Select(ArtistItem))),
            "TuneIn:" => Node("TuneIn", "TuneIn:search", Stations.Select(StationItem)),
            "TuneIn:search" => Node("TuneIn", null, Category("Stations", Stations.Where(s => Matches(s.Name, query)).Select(StationItem))),
            _ when key.StartsWith("LocalMusic:album/", StringComparison.Ordinal) => Node("Library", null, Library.Where(t => "LocalMusic:album/" + t.Album == key).Select(SongItem)),
            _ when key.StartsWith("LocalMusic:artist/", StringComparison.Ordinal) => Node("Library", null, Library.Where(t => "LocalMusic:artist/" + t.Artist == key).Select(SongItem)),
            _ => null,
        };
        return node is null ? Error(404, "Unknown browse key") : Xml(node);
    }

    private static bool Matches(string text, string? query) => !string.IsNullOrWhiteSpace(query) && text.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Saves settings sent to the path their menu names; the value must fit the setting's class.</summary>
    private (int, byte[], string) ChangeSettings(string path, NameValueCollection q)
    {
        foreach (string? name in q.Keys)
        {
            var setting = _settings.Descendants("setting").FirstOrDefault(s => (string?)s.Attribute("name") == name
                && s.AncestorsAndSelf().Select(e => (string?)e.Attribute("url")).FirstOrDefault(url => url is not null) == path);
            if (setting is null)
                return Error(404, $"Unknown setting {name}");
            var value = q[name] ?? "";
            var range = setting.Element("value");
            bool InRange(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && number >= (double)range!.Attribute("min")! && number <= (double)range.Attribute("max")!;
            var valid = (string?)setting.Attribute("class") switch
            {
                "boolean" => value is "ON" or "OFF",
                "list" => setting.Elements("value").Any(v => (string?)v.Attribute("name") == value),
                "range" => InRange(value),
                "dual-range" => value.Split(',') is [var low, var high] && InRange(low) && InRange(high)
                    && double.Parse(high, CultureInfo.InvariantCulture) - double.Parse(low, CultureInfo.InvariantCulture) >= ((double?)range!.Attribute("minRange") ?? 0),
                "text" => value.Trim().Length > 0,
                _ => false,
            };
            if (!valid)
                return Error(400, $"Invalid value for {name}");
            setting.SetAttributeValue("value", value);
            if (name == "nodename")
                Name = value;
        }

        return Xml(new XElement("settings", new XAttribute("saved", q.Count)));
    }

    /// <summary>The master checks that the other player answers, then tells it which group it joined or left.</summary>
    private async Task<(int, byte[], string)> Group(bool add, string host, string port)
    {
        var slave = $"{host}:{port}";
        if (!Uri.TryCreate($"http://{slave}/", UriKind.Absolute, out var slaveUri) || !slaveUri.IsLoopback)
            return Error(400, "The stand-in groups players on this machine only");
        try
        {
            using var reply = await Http.GetAsync(new Uri(slaveUri, $"/_master?master={(add ? Uri.EscapeDataString($"127.0.0.1:{_port}") : "")}")).ConfigureAwait(false);
            reply.EnsureSuccessStatusCode();
        }
        catch (Exception e) when (add)
        {
            return Error(502, $"Player {slave} did not answer: {e.Message}");
        }
        catch (Exception)
        {
            // A player that left the network is still taken out of the group.
        }

        lock (_gate)
        {
            _slaves.Remove(slave);
            if (add)
                _slaves.Add(slave);
            Changed();
            return Xml(add ? new XElement("addSlave", new XElement("slave", new XAttribute("id", host), new XAttribute("port", port))) : new XElement("removeSlave"));
        }
    }
}
