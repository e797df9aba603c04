using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.MusicCastClient.Diagnostics;
using ValsaNia.MusicCastClient.Events;
using ValsaNia.MusicCastClient.Models;

namespace ValsaNia.MusicCastClient;

/// <summary>
/// Client for one device's Yamaha Extended Control API (http://host[:port]/YamahaExtendedControl/v1/).
/// Once <see cref="StartEventListener"/> has run, every request announces the local UDP port, and the
/// device sends its change events there.
/// </summary>
public sealed class MusicCast : IDisposable
{
    private const string MainZone = "main";
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly MusicCastFailureLogger _failures;
    /// <summary>
    /// The receive loop feeds this, and Dispose completes it.
    /// </summary>
    private readonly Subject<MusicCastEvent> _events = new();
    /// <summary>
    /// Cancelled by Dispose, which also treats it as the flag that disposal has already run.
    /// </summary>
    private readonly CancellationTokenSource _disposed = new();
    private UdpClient? _udp;
    /// <summary>
    /// Stays 0 until StartEventListener runs; while it is 0, requests carry no event headers.
    /// </summary>
    private int _eventPort;

    public MusicCast(string host, ILogger? logger = null, MusicCastFailureLogger? failures = null)
    {
        Host = host;
        _logger = logger ?? NullLogger.Instance;
        _failures = failures ?? new MusicCastFailureLogger(_logger);
        // The trailing slash makes relative endpoints append, e.g. "main/getStatus" becomes
        // .../v1/main/getStatus. Without it, "v1" would be replaced.
        _http = new HttpClient
        {
            BaseAddress = new Uri($"http://{host}/YamahaExtendedControl/v1/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public string Host { get; }

    public IObservable<MusicCastEvent> Events => _events.AsObservable();

    public Task<DeviceInfo?> GetDeviceInfoAsync(CancellationToken cancellationToken = default) =>
        GetAsync<DeviceInfo>("system/getDeviceInfo", cancellationToken);

    /// <summary>
    /// Same endpoint as GetDeviceInfoAsync, but returns the whole JSON, including response_code.
    /// </summary>
    public Task<JsonElement> GetSystemInfoAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "system/getDeviceInfo", null, cancellationToken);

    public Task<FeaturesResponse?> GetFeaturesAsync(CancellationToken cancellationToken = default) =>
        GetAsync<FeaturesResponse>("system/getFeatures", cancellationToken);

    public Task<JsonElement> GetSystemFeaturesAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "system/getFeatures", null, cancellationToken);

    public Task<JsonElement> GetNetworkStatusAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "system/getNetworkStatus", null, cancellationToken);

    public Task<JsonElement> GetFuncStatusAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "system/getFuncStatus", null, cancellationToken);

    public Task<JsonElement> GetNetworkStandbyAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "system/getNetworkStandby", null, cancellationToken);

    /// <summary>
    /// Sends one getFuncStatus/getNetworkStandby setting back, e.g. "ir_sensor" as system/setIrSensor?enable=true.
    /// </summary>
    public Task SetSystemSettingAsync(string id, string value, CancellationToken cancellationToken = default)
    {
        // Example: "network_standby" becomes "NetworkStandby", giving system/setNetworkStandby.
        var method = string.Concat(id.Split('_').Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        // These three ids take their own parameter name, and every other id uses "enable".
        var parameter = id switch { "dimmer" => "value", "network_standby" => "standby", "speaker_pattern" => "num", _ => "enable" };
        return SendAsync(HttpMethod.Get, $"system/set{method}?{parameter}={Uri.EscapeDataString(value)}", null, cancellationToken);
    }

    public Task SetNetworkNameAsync(string name, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "system/setNetworkName", new Dictionary<string, object> { ["name"] = name }, cancellationToken);

    /// <summary>Switches the device to wired or wireless LAN with the given address settings.</summary>
    public Task SetLanSettingsAsync(bool wireless, Dictionary<string, object> settings, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, wireless ? "system/setWirelessLan" : "system/setWiredLan", settings, cancellationToken);

    /// <summary>Changes the address settings of the connection the device uses now.</summary>
    public async Task SetIpSettingsAsync(Dictionary<string, object> settings, CancellationToken cancellationToken = default)
    {
        var network = await GetNetworkStatusAsync(cancellationToken).ConfigureAwait(false);
        // A missing connection or any value other than "wireless_lan" is treated as wired.
        var wireless = network.TryGetProperty("connection", out var connection) && connection.GetString() == "wireless_lan";
        await SetLanSettingsAsync(wireless, settings, cancellationToken).ConfigureAwait(false);
    }

    public Task<ZoneStatus?> GetZoneStatusAsync(CancellationToken cancellationToken = default) =>
        GetAsync<ZoneStatus>($"{MainZone}/getStatus", cancellationToken);

    /// <summary>"on", "standby" or "toggle".</summary>
    public Task SetPowerAsync(string power, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"{MainZone}/setPower?power={Uri.EscapeDataString(power)}", null, cancellationToken);

    /// <summary>
    /// Invariant culture keeps plain ASCII digits in the query.
    /// </summary>
    public Task SetVolumeAsync(int volume, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"{MainZone}/setVolume?volume={volume.ToString(CultureInfo.InvariantCulture)}", null, cancellationToken);

    public Task SetMuteAsync(bool mute, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"{MainZone}/setMute?enable={(mute ? "true" : "false")}", null, cancellationToken);

    public Task SetInputAsync(string input, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"{MainZone}/setInput?input={Uri.EscapeDataString(input)}", null, cancellationToken);

    public Task SetSoundProgramAsync(string program, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"{MainZone}/setSoundProgram?program={Uri.EscapeDataString(program)}", null, cancellationToken);

    /// <summary>
    /// Invariant formatting writes negative bass or treble with a plain '-' in any culture.
    /// </summary>
    public Task SetToneControlAsync(int bass, int treble, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, FormattableString.Invariant($"{MainZone}/setToneControl?mode=manual&bass={bass}&treble={treble}"), null, cancellationToken);

    public Task SetEnhancerAsync(bool enable, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"{MainZone}/setEnhancer?enable={(enable ? "true" : "false")}", null, cancellationToken);

    public Task<PlayInfo?> GetPlayInfoAsync(CancellationToken cancellationToken = default) =>
        GetAsync<PlayInfo>("netusb/getPlayInfo", cancellationToken);

    /// <summary>"play", "pause", "stop", "next", "previous", ...</summary>
    public Task SetPlaybackAsync(string playback, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"netusb/setPlayback?playback={Uri.EscapeDataString(playback)}", null, cancellationToken);

    public async Task<IReadOnlyList<PresetInfo>> GetPresetInfoAsync(CancellationToken cancellationToken = default)
    {
        var json = await SendAsync(HttpMethod.Get, "netusb/getPresetInfo", null, cancellationToken).ConfigureAwait(false);
        // A response without preset_info gives an empty list.
        return json.TryGetProperty("preset_info", out var list) ? list.Deserialize<List<PresetInfo>>() ?? [] : [];
    }

    public Task RecallPresetAsync(int presetNumber, string zone, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, FormattableString.Invariant($"netusb/recallPreset?zone={zone}&num={presetNumber}"), null, cancellationToken);

    public Task<DistributionInfo?> GetDistributionInfoAsync(CancellationToken cancellationToken = default) =>
        GetAsync<DistributionInfo>("dist/getDistributionInfo", cancellationToken);

    /// <summary>Makes this device a client of the group; the all-zero id leaves it.</summary>
    public Task SetClientInfoAsync(string groupId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "dist/setClientInfo",
            new Dictionary<string, object> { ["group_id"] = groupId, ["zone"] = new[] { MainZone } }, cancellationToken);

    /// <summary>Adds ("add") or removes ("remove") clients of the group this device serves.</summary>
    public Task SetServerInfoAsync(string groupId, string type, string[] clientHosts, string zone = MainZone, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "dist/setServerInfo",
            new Dictionary<string, object> { ["group_id"] = groupId, ["type"] = type, ["zone"] = zone, ["client_list"] = clientHosts },
            cancellationToken);

    public Task StartDistributionAsync(int number, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, $"dist/startDistribution?num={number.ToString(CultureInfo.InvariantCulture)}", null, cancellationToken);

    public Task StopDistributionAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "dist/stopDistribution", null, cancellationToken);

    /// <summary>
    /// Opens the UDP port for device events. The device sends events for about ten minutes after the
    /// last request that announced the port.
    /// </summary>
    public void StartEventListener()
    {
        // A second call keeps the first socket and port.
        if (_udp is not null)
            return;
        // Port 0 lets the OS choose a free port, which is then read back for X-AppPort.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        _eventPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        // The loop is not awaited and runs until Dispose cancels the token.
        _ = ReceiveEventsAsync(_udp, _disposed.Token);
    }

    private async Task ReceiveEventsAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var datagram = await udp.ReceiveAsync(token).ConfigureAwait(false);
                // The document is disposed at the end of each iteration, hence the Clone.
                using var document = JsonDocument.Parse(datagram.Buffer);
                _events.OnNext(new MusicCastEvent { Content = document.RootElement.Clone() });
                // A good datagram clears the failure state, so the next failure logs at warning
                // again.
                _failures.Reset("events");
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Errors after cancellation, including those from the disposed socket, end the
                // loop quietly.
                return;
            }
            catch (JsonException e)
            {
                // A malformed datagram is skipped, and the loop keeps listening.
                _logger.LogDebug(e, "Ignored a malformed MusicCast event from {Host}.", Host);
            }
            catch (Exception e)
            {
                // Repeats of this failure are logged at debug level until a datagram is received.
                _failures.Report("events", e, LogLevel.Warning, "Receiving MusicCast events from {Host} failed.", Host);
            }
        }
    }

    private async Task<T?> GetAsync<T>(string endpoint, CancellationToken cancellationToken) =>
        (await SendAsync(HttpMethod.Get, endpoint, null, cancellationToken).ConfigureAwait(false)).Deserialize<T>();

    private async Task<JsonElement> SendAsync(HttpMethod method, string endpoint, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, endpoint);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        // Each announcing request renews the device's event subscription.
        if (_eventPort != 0)
        {
            request.Headers.Add("X-AppName", "MusicCast/1.0(ValsaNia)");
            request.Headers.Add("X-AppPort", _eventPort.ToString(CultureInfo.InvariantCulture));
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // An HTTP error status throws before the body is read.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        // The document is disposed when the method returns, so the root is cloned.
        var root = document.RootElement.Clone();
        // Only 0 is success. A missing or non-integer response_code counts as -1 and throws.
        var responseCode = root.TryGetProperty("response_code", out var code) && code.TryGetInt32(out var value) ? value : -1;
        if (responseCode != 0)
            throw new MusicCastApiException(endpoint.Split('?')[0], responseCode);
        return root;
    }

    public void Dispose()
    {
        // Dispose runs its steps only once.
        if (_disposed.IsCancellationRequested)
            return;
        // Cancelling before closing the socket lets the receive loop exit quietly instead of
        // reporting a socket error.
        _disposed.Cancel();
        _udp?.Dispose();
        _http.Dispose();
        // Subscribers get OnCompleted, and no events follow it.
        _events.OnCompleted();
        _disposed.Dispose();
    }
}
