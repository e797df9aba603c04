// Stand-in for Blu4Net (not served by NuGet): a connected BluOS player, driven over its HTTP API; changes come from long-polling /Status.
using System.Globalization;
using System.Reactive.Linq;
using System.Xml.Linq;
using Blu4Net.Channel;

namespace Blu4Net;

public sealed class BluPlayer
{
    private readonly BluChannel _channel;
    private readonly IObservable<XElement> _status;

    private BluPlayer(BluChannel channel, XElement syncStatus, XElement browse)
    {
        _channel = channel;
        Name = BluChannel.Text(syncStatus, "name");
        Brand = BluChannel.Text(syncStatus, "brand");
        ModelName = BluChannel.Text(syncStatus, "modelName");
        MacAddress = BluChannel.Text(syncStatus, "mac");
        MusicBrowser = new MusicBrowser(channel, browse);
        PresetList = new PresetList(channel);

        // One long-poll loop is shared by every subscriber; it runs while anyone listens and its
        // faults reach every subscriber's error handler.
        _status = Observable.Create<XElement>(async (observer, ct) =>
        {
            var etag = "";
            while (!ct.IsCancellationRequested)
            {
                var status = await channel.Get($"/Status?timeout=30&etag={Uri.EscapeDataString(etag)}", ct, TimeSpan.FromSeconds(40)).ConfigureAwait(false);
                etag = (string?)status.Attribute("etag") ?? "";
                observer.OnNext(status);
            }
        }).Publish().RefCount();

        VolumeChanges = _status.Select(ReadVolume).DistinctUntilChanged();
        MediaChanges = _status.Select(ReadMedia).DistinctUntilChanged(media => media.Key);
        InputSourceChanges = _status.Select(status => BluChannel.Text(status, "inputId")).DistinctUntilChanged();
        ShuffleModeChanges = _status.Select(status => (object)ReadShuffle(status)).DistinctUntilChanged();
        RepeatModeChanges = _status.Select(status => (object)ReadRepeat(status)).DistinctUntilChanged();
        PlayQueue = new PlayQueue(channel, _status.Select(status => (object)BluChannel.Text(status, "pid")).DistinctUntilChanged());
    }

    public Uri Endpoint => _channel.Endpoint;
    public string Name { get; }
    public string Brand { get; }
    public string ModelName { get; }
    public string MacAddress { get; }
    public MusicBrowser MusicBrowser { get; }
    public PresetList PresetList { get; }
    public PlayQueue PlayQueue { get; }

    public IObservable<Volume> VolumeChanges { get; }
    public IObservable<PlayerMedia> MediaChanges { get; }
    public IObservable<string> InputSourceChanges { get; }
    public IObservable<object> ShuffleModeChanges { get; }
    public IObservable<object> RepeatModeChanges { get; }

    /// <summary>Reads the player's identity and its music-service list.</summary>
    public static async Task<BluPlayer> Connect(Uri endpoint, CultureInfo culture, CancellationToken cancellationToken = default)
    {
        var channel = new BluChannel(endpoint, culture);
        var syncStatus = await channel.Get("/SyncStatus", cancellationToken).ConfigureAwait(false);
        var browse = await channel.Get("/Browse", cancellationToken).ConfigureAwait(false);
        return new BluPlayer(channel, syncStatus, browse);
    }

    public async Task<bool> Ping(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            await _channel.Get("/SyncStatus", cancellationToken, timeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is BluChannelException or System.Xml.XmlException)
        {
            return false;
        }
    }

    public async Task<PlayerStatus> ReadStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = await _channel.Get("/Status", cancellationToken).ConfigureAwait(false);
        return new PlayerStatus(BluChannel.Text(status, "state"), BluChannel.Text(status, "inputId"), BluChannel.Text(status, "title1"), BluChannel.Text(status, "title2"));
    }

    private Task<XElement> Status() => _channel.Get("/Status");

    public async Task<PlayerState> GetState() => ParseState(BluChannel.Text(await Status().ConfigureAwait(false), "state"));

    public async Task<PlayerMedia> GetMedia() => ReadMedia(await Status().ConfigureAwait(false));

    public async Task<PlayPosition> GetPosition()
    {
        var status = await Status().ConfigureAwait(false);
        var length = BluChannel.Text(status, "totlen");
        return new PlayPosition(TimeSpan.FromSeconds(Number(BluChannel.Text(status, "secs"))),
            length.Length > 0 ? TimeSpan.FromSeconds(Number(length)) : null,
            int.TryParse(BluChannel.Text(status, "song"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var song) ? song : null);
    }

    public Task Seek(TimeSpan position) => _channel.Get($"/Play?seek={(int)position.TotalSeconds}");

    public async Task<PlayerState> Play() => ParseState((await _channel.Get("/Play").ConfigureAwait(false)).Value);
    public async Task<PlayerState> Pause() => ParseState((await _channel.Get("/Pause").ConfigureAwait(false)).Value);
    public async Task<PlayerState> Stop() => ParseState((await _channel.Get("/Stop").ConfigureAwait(false)).Value);

    /// <summary>Returns the queue id of the song now playing.</summary>
    public async Task<int> Skip() => int.Parse((await _channel.Get("/Skip").ConfigureAwait(false)).Value, CultureInfo.InvariantCulture);
    public async Task<int> Back() => int.Parse((await _channel.Get("/Back").ConfigureAwait(false)).Value, CultureInfo.InvariantCulture);

    public async Task<Volume> GetVolume() => ReadVolumeReply(await _channel.Get("/Volume").ConfigureAwait(false));

    /// <summary>Changes the volume by the given number of dB and returns the new level in percent.</summary>
    public async Task<int> AdjustVolumeDb(double deltaDb) =>
        ReadVolumeReply(await _channel.Get($"/Volume?db={deltaDb.ToString(CultureInfo.InvariantCulture)}").ConfigureAwait(false)).Percentage;

    public async Task<Volume> Mute(bool mute) => ReadVolumeReply(await _channel.Get($"/Volume?mute={(mute ? 1 : 0)}").ConfigureAwait(false));

    public async Task<ShuffleMode> GetShuffleMode() => ReadShuffle(await Status().ConfigureAwait(false));
    public Task SetShuffleMode(ShuffleMode mode) => _channel.Get($"/Shuffle?state={(mode == ShuffleMode.On ? 1 : 0)}");

    public async Task<RepeatMode> GetRepeatMode() => ReadRepeat(await Status().ConfigureAwait(false));
    // BluOS numbers repeat modes 0 = whole queue, 1 = one track, 2 = off.
    public Task SetRepeatMode(RepeatMode mode) => _channel.Get($"/Repeat?state={mode switch { RepeatMode.All => 0, RepeatMode.One => 1, _ => 2 }}");

    public async Task<InputSourceItem[]> GetInputSources()
    {
        var reply = await _channel.Get("/RadioBrowse?service=Capture").ConfigureAwait(false);
        return reply.Descendants("item")
            .Select(item => new InputSourceItem(BluChannel.Text(item, "id"), BluChannel.Text(item, "text"), BluChannel.Text(item, "URL"), _channel.ToUri((string?)item.Attribute("image"))))
            .ToArray();
    }

    public async Task<string> GetInputSourceId() => BluChannel.Text(await Status().ConfigureAwait(false), "inputId");

    public async Task<bool> SetInputSourceById(string inputId)
    {
        var reply = await _channel.Get($"/Play?inputId={Uri.EscapeDataString(inputId)}").ConfigureAwait(false);
        return reply.Name == "state";
    }

    public async Task<GroupingState> GetGroupingState()
    {
        var sync = await _channel.Get("/SyncStatus").ConfigureAwait(false);
        var slaves = sync.Elements("slave").Select(slave => new GroupNode(NodeUri((string?)slave.Attribute("id"), (string?)slave.Attribute("port")), GroupingRole.Slave)).ToArray();
        if (slaves.Length > 0)
            return new GroupingState(GroupingRole.Master, slaves);
        if (sync.Element("master") is { } master)
            return new GroupingState(GroupingRole.Slave, [new GroupNode(NodeUri(master.Value, (string?)master.Attribute("port")), GroupingRole.Master)]);
        return new GroupingState(GroupingRole.None, []);
    }

    public Task AddSlave(BluPlayer slave) => _channel.Get($"/AddSlave?slave={Uri.EscapeDataString(slave.Endpoint.Host)}&port={slave.Endpoint.Port}");

    public Task RemoveSlave(BluPlayer slave) => _channel.Get($"/RemoveSlave?slave={Uri.EscapeDataString(slave.Endpoint.Host)}&port={slave.Endpoint.Port}");

    private static Uri NodeUri(string? host, string? port) => new UriBuilder(Uri.UriSchemeHttp, host ?? "", int.TryParse(port, out var p) ? p : 11000).Uri;

    private static Volume ReadVolume(XElement status) => new(
        (int)Number(BluChannel.Text(status, "volume")), Number(BluChannel.Text(status, "db")), BluChannel.Text(status, "mute") == "1");

    private static Volume ReadVolumeReply(XElement volume) => new(
        (int)Number(volume.Value), Number((string?)volume.Attribute("db")), (string?)volume.Attribute("mute") == "1");

    private PlayerMedia ReadMedia(XElement status) => new()
    {
        Titles = new[] { "title1", "title2", "title3" }.Select(name => BluChannel.Text(status, name)).Where(title => title.Length > 0).ToArray(),
        ArtistID = BluChannel.Text(status, "artistid"),
        ImageUri = _channel.ToUri(BluChannel.Text(status, "image")),
        ServiceName = BluChannel.Text(status, "service"),
        PlayerState = ParseState(BluChannel.Text(status, "state")),
        StreamUrl = BluChannel.Text(status, "streamUrl"),
        SongID = BluChannel.Text(status, "songid"),
        TrackstationID = BluChannel.Text(status, "trackstationid"),
    };

    private static ShuffleMode ReadShuffle(XElement status) => BluChannel.Text(status, "shuffle") == "1" ? ShuffleMode.On : ShuffleMode.Off;

    private static RepeatMode ReadRepeat(XElement status) => BluChannel.Text(status, "repeat") switch
    {
        "0" => RepeatMode.All,
        "1" => RepeatMode.One,
        _ => RepeatMode.Off,
    };

    private static PlayerState ParseState(string state) => state switch
    {
        "play" => PlayerState.Playing,
        "stream" => PlayerState.Streaming,
        "pause" => PlayerState.Paused,
        "stop" => PlayerState.Stopped,
        "connecting" => PlayerState.Connecting,
        _ => PlayerState.Unknown,
    };

    private static double Number(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
}
