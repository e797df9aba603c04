// Stand-in for a Yamaha MusicCast receiver. It answers the Yamaha Extended Control requests that
// ValsaNia.MusicCastClient sends (http://127.0.0.1:<port>/YamahaExtendedControl/v1/...) from the state
// it keeps, with the device's response codes (3 invalid request, 4 invalid parameter, 5 guarded), and
// sends its change events as UDP JSON to the port each client announces in X-AppPort.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MusicCastReceiver;

public sealed class Receiver(int port) : IDisposable
{
    private const string Prefix = "/YamahaExtendedControl/v1/";
    private const string NoGroup = "00000000000000000000000000000000";
    private readonly HttpListener _listener = new();
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly HashSet<IPEndPoint> _subscribers = [];
    private readonly object _lock = new();

    private readonly JsonObject _device = new()
    {
        ["model_name"] = "RX-A2A", ["destination"] = "BG", ["device_id"] = $"AC44F2{port:X6}", ["system_id"] = "0B587F33",
        ["system_version"] = 1.91, ["api_version"] = 2.12, ["netmodule_version"] = "1802"
    };
    private readonly JsonObject _features = (JsonObject)JsonNode.Parse("""
        {"system":{"func_list":["wired_lan","wireless_lan","network_standby","network_standby_auto","auto_power_standby","ir_sensor","speaker_a","speaker_b","dimmer","speaker_pattern","hdmi_out_1"],
          "zone_num":1,"speaker_pattern_num":2,"range_step":[{"id":"dimmer","min":-1,"max":4,"step":1}],
          "input_list":[{"id":"net_radio","distribution_enable":true},{"id":"spotify","distribution_enable":true},{"id":"server","distribution_enable":true},{"id":"hdmi1","distribution_enable":true},{"id":"optical","distribution_enable":true}]},
         "zone":[{"id":"main","func_list":["power","volume","mute","sound_program","tone_control","enhancer"],
          "input_list":["net_radio","spotify","server","hdmi1","optical"],"sound_program_list":["straight","2ch_stereo","sci-fi","music_video"],
          "range_step":[{"id":"volume","min":0,"max":161,"step":1},{"id":"tone_control","min":-12,"max":12,"step":1}]}]}
        """)!;
    private readonly JsonObject _status = new()
    {
        ["power"] = "standby", ["sleep"] = 0, ["volume"] = 60, ["mute"] = false, ["max_volume"] = 161, ["input"] = "net_radio",
        ["sound_program"] = "straight", ["enhancer"] = false,
        ["tone_control"] = new JsonObject { ["mode"] = "manual", ["bass"] = 0, ["treble"] = 0 }
    };
    private readonly JsonObject _funcStatus = new()
    {
        ["auto_power_standby"] = false, ["ir_sensor"] = true, ["speaker_a"] = true, ["speaker_b"] = false,
        ["hdmi_out_1"] = true, ["dimmer"] = 2, ["speaker_pattern"] = 1
    };
    private string _networkStandby = "on";
    private readonly JsonObject _network = new()
    {
        ["network_name"] = "Living Room", ["connection"] = "wired_lan", ["dhcp"] = true, ["ip_address"] = "127.0.0.1",
        ["subnet_mask"] = "255.0.0.0", ["default_gateway"] = "0.0.0.0", ["dns_server_1"] = "127.0.0.1", ["dns_server_2"] = "0.0.0.0",
        ["wireless_lan"] = new JsonObject { ["ssid"] = "", ["type"] = "wpa2-psk(aes)", ["ch"] = 0, ["strength"] = 0 }
    };
    private readonly (string Track, string Artist, string Album)[] _queue =
        [("So What", "Miles Davis", "Kind of Blue"), ("Take Five", "The Dave Brubeck Quartet", "Time Out"), ("Naima", "John Coltrane", "Giant Steps")];
    private int _queueIndex;
    private readonly JsonObject _playInfo = new()
    {
        ["input"] = "net_radio", ["playback"] = "stop", ["repeat"] = "off", ["shuffle"] = "off",
        ["artist"] = "", ["album"] = "", ["track"] = "", ["albumart_url"] = ""
    };
    private readonly JsonArray _presets = (JsonArray)JsonNode.Parse("""
        [{"input":"net_radio","text":"Radio Swiss Jazz","attribute":0},{"input":"unknown","text":"","attribute":0},{"input":"spotify","text":"Morning Mix","attribute":0}]
        """)!;
    private readonly JsonObject _dist = new()
    {
        ["group_id"] = NoGroup, ["group_name"] = "", ["role"] = "none", ["server_zone"] = "main", ["client_list"] = new JsonArray()
    };

    public bool SendEvents { get; set; } = true;

    public void Start()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var events = new JsonObject();
        string reply;
        lock (_lock)
        {
            // Each request with a numeric X-AppPort adds the sender's address with that port, and
            // nothing removes it before disposal. The device itself stops sending events once
            // about ten minutes pass without such a request, so a client that never renews still
            // gets events here.
            if (int.TryParse(request.Headers["X-AppPort"], out var appPort))
                _subscribers.Add(new IPEndPoint(request.RemoteEndPoint.Address, appPort));
            JsonObject? body;
            try { body = request.HasEntityBody ? JsonNode.Parse(request.InputStream) as JsonObject : null; }
            catch { body = null; }
            var path = request.Url!.AbsolutePath;
            var answer = path.StartsWith(Prefix) ? Answer(path[Prefix.Length..], request.QueryString, body, events) : Code(3);
            answer["response_code"] ??= 0;
            reply = answer.ToJsonString();
        }

        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
        if (events.Count > 0 && SendEvents)
            Notify(events);
    }

    private void Notify(JsonObject events)
    {
        events["device_id"] = (string?)_device["device_id"];
        var datagram = Encoding.UTF8.GetBytes(events.ToJsonString());
        IPEndPoint[] subscribers;
        lock (_lock) subscribers = [.. _subscribers];
        foreach (var subscriber in subscribers)
            _udp.Send(datagram, datagram.Length, subscriber);
    }

    private JsonObject Answer(string method, NameValueCollection query, JsonObject? body, JsonObject events)
    {
        switch (method)
        {
            case "system/getDeviceInfo": return Copy(_device);
            case "system/getFeatures": return Copy(_features);
            case "system/getNetworkStatus": return Copy(_network);
            case "system/getFuncStatus": return Copy(_funcStatus);
            case "system/getNetworkStandby": return new JsonObject { ["network_standby"] = _networkStandby };
            case "system/setNetworkName":
                var name = (string?)body?["name"];
                if (name is not { Length: > 0 and <= 32 }) return Code(4);
                _network["network_name"] = name;
                return Changed(events, "system", "name_text_updated");
            case "system/setWiredLan" or "system/setWirelessLan":
                if (body is null) return Code(4);
                _network["connection"] = method == "system/setWiredLan" ? "wired_lan" : "wireless_lan";
                foreach (var key in new[] { "dhcp", "ip_address", "subnet_mask", "default_gateway", "dns_server_1", "dns_server_2" })
                    if (body[key] is { } value) _network[key] = value.DeepClone();
                if (body["ssid"] is { } ssid) _network["wireless_lan"]!["ssid"] = ssid.DeepClone();
                if (body["type"] is { } type) _network["wireless_lan"]!["type"] = type.DeepClone();
                return Changed(events, "system", "status_updated");
            case var _ when method.StartsWith("system/set"):
                return SetSystemFunction(Regex.Replace(method["system/set".Length..], "(?<!^)([A-Z]|(?<![0-9])[0-9])", "_$1").ToLowerInvariant(),
                    query["enable"] ?? query["value"] ?? query["num"] ?? query["standby"], events);
            case "main/getStatus": return Copy(_status);
            case "main/setPower":
                var power = query["power"] == "toggle" ? ((string?)_status["power"] == "on" ? "standby" : "on") : query["power"];
                if (power is not ("on" or "standby")) return Code(4);
                _status["power"] = power;
                return Changed(events, "main", "power", power);
            case "main/setVolume":
                // Only an integer from 0 to max_volume is accepted. The device also takes
                // volume=up or volume=down (with an optional step), and this stub answers those
                // with response code 4.
                if (!int.TryParse(query["volume"], out var volume) || volume < 0 || volume > (int)_status["max_volume"]!) return Code(4);
                _status["volume"] = volume;
                return Changed(events, "main", "volume", volume);
            case "main/setMute":
                if (!bool.TryParse(query["enable"], out var mute)) return Code(4);
                _status["mute"] = mute;
                return Changed(events, "main", "mute", mute);
            case "main/setInput":
                var input = query["input"];
                if (!MainZone()["input_list"]!.AsArray().Any(i => (string?)i == input)) return Code(4);
                _status["input"] = input;
                _playInfo["input"] = input;
                Changed(events, "netusb", "play_info_updated");
                return Changed(events, "main", "input", input);
            case "main/setSoundProgram":
                var program = query["program"];
                if (!MainZone()["sound_program_list"]!.AsArray().Any(p => (string?)p == program)) return Code(4);
                _status["sound_program"] = program;
                return Changed(events, "main", "status_updated");
            case "main/setToneControl":
                if (!int.TryParse(query["bass"], out var bass) || !int.TryParse(query["treble"], out var treble) ||
                    Math.Abs(bass) > 12 || Math.Abs(treble) > 12) return Code(4);
                _status["tone_control"] = new JsonObject { ["mode"] = "manual", ["bass"] = bass, ["treble"] = treble };
                return Changed(events, "main", "status_updated");
            case "main/setEnhancer":
                if (!bool.TryParse(query["enable"], out var enhancer)) return Code(4);
                _status["enhancer"] = enhancer;
                return Changed(events, "main", "status_updated");
            case "netusb/getPlayInfo": return Copy(_playInfo);
            case "netusb/setPlayback":
                // The device also takes play_pause and the fast-forward and fast-reverse start and
                // end values. This stub answers any of those with response code 4.
                switch (query["playback"])
                {
                    case "play" or "pause" or "stop": _playInfo["playback"] = query["playback"]; break;
                    case "next": PlayTrack(_queueIndex + 1); break;
                    case "previous": PlayTrack(_queueIndex - 1); break;
                    default: return Code(4);
                }
                if ((string?)_playInfo["playback"] == "play" && (string?)_playInfo["track"] == "") PlayTrack(_queueIndex);
                return Changed(events, "netusb", "play_info_updated");
            case "netusb/getPresetInfo": return new JsonObject { ["preset_info"] = _presets.DeepClone(), ["func_list"] = new JsonArray("clear", "move") };
            case "netusb/recallPreset":
                if (query["zone"] != "main" || !int.TryParse(query["num"], out var number) || number < 1 || number > _presets.Count ||
                    (string?)_presets[number - 1]!["text"] == "") return Code(4);
                var preset = _presets[number - 1]!;
                _status["power"] = "on";
                _status["input"] = (string?)preset["input"];
                (_playInfo["input"], _playInfo["track"], _playInfo["artist"], _playInfo["album"]) = ((string?)preset["input"], (string?)preset["text"], "", "");
                _playInfo["playback"] = "play";
                Changed(events, "main", "status_updated");
                return Changed(events, "netusb", "play_info_updated");
            case "dist/getDistributionInfo": return Copy(_dist);
            case "dist/setClientInfo":
                // Only group_id is read. The zone list and server address that the device's
                // request also carries are ignored, so the role follows from the group id alone.
                if ((string?)body?["group_id"] is not { Length: 32 } clientGroup) return Code(4);
                _dist["group_id"] = clientGroup;
                _dist["role"] = clientGroup == NoGroup ? "none" : "client";
                return Changed(events, "dist", "dist_info_updated");
            case "dist/setServerInfo":
                if ((string?)body?["group_id"] is not { Length: 32 } serverGroup || body["client_list"] is not JsonArray hosts ||
                    (string?)body["type"] is not ("add" or "remove") || serverGroup == NoGroup) return Code(4);
                var clients = _dist["client_list"]!.AsArray();
                foreach (var host in hosts.Select(h => (string?)h))
                {
                    var existing = clients.FirstOrDefault(c => (string?)c!["ip_address"] == host);
                    if ((string?)body["type"] == "add" && existing is null)
                        clients.Add(new JsonObject { ["ip_address"] = host, ["data_type"] = "base" });
                    else if ((string?)body["type"] == "remove" && existing is not null)
                        clients.Remove(existing);
                }
                _dist["group_id"] = serverGroup;
                _dist["role"] = "server";
                return Changed(events, "dist", "dist_info_updated");
            case "dist/startDistribution":
                return (string?)_dist["role"] == "server" ? Changed(events, "dist", "dist_info_updated") : Code(5);
            case "dist/stopDistribution":
                _dist["group_id"] = NoGroup;
                _dist["role"] = "none";
                _dist["client_list"] = new JsonArray();
                return Changed(events, "dist", "dist_info_updated");
            default: return Code(3);
        }
    }

    private JsonObject SetSystemFunction(string id, string? value, JsonObject events)
    {
        if (id == "network_standby")
        {
            if (value is not ("on" or "off" or "auto")) return Code(4);
            _networkStandby = value;
            return Changed(events, "system", "status_updated");
        }
        if (!_funcStatus.ContainsKey(id) || value is null) return Code(3);
        if (_funcStatus[id]!.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
        {
            if (!bool.TryParse(value, out var enable)) return Code(4);
            _funcStatus[id] = enable;
        }
        else
        {
            var (min, max) = id == "dimmer" ? (-1, 4) : (1, 2);
            if (!int.TryParse(value, out var number) || number < min || number > max) return Code(4);
            _funcStatus[id] = number;
        }
        return Changed(events, "system", "func_status_updated");
    }

    private void PlayTrack(int index)
    {
        _queueIndex = (index + _queue.Length) % _queue.Length;
        (_playInfo["track"], _playInfo["artist"], _playInfo["album"]) = (_queue[_queueIndex].Track, _queue[_queueIndex].Artist, _queue[_queueIndex].Album);
        // The device serves album art at this address. This stub's listener answers any path
        // outside the API prefix with a JSON response code 3, so fetching this address yields no
        // image.
        _playInfo["albumart_url"] = $"/YamahaRemoteControl/AlbumART/AlbumART{_queueIndex}.jpg";
        _playInfo["playback"] = "play";
    }

    private JsonObject MainZone() => _features["zone"]![0]!.AsObject();

    private static JsonObject Changed(JsonObject events, string section, string key, JsonNode? value = null)
    {
        var part = events[section] as JsonObject ?? (JsonObject)(events[section] = new JsonObject());
        part[key] = value?.DeepClone() ?? true;
        return new JsonObject();
    }

    private static JsonObject Copy(JsonObject source) => source.DeepClone().AsObject();

    private static JsonObject Code(int responseCode) => new() { ["response_code"] = responseCode };

    public void Dispose()
    {
        _listener.Close();
        _udp.Dispose();
    }
}
