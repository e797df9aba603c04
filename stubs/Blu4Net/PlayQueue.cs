// Stand-in for Blu4Net (not served by NuGet): the player's play queue (/Playlist and its editing commands).
using System.Globalization;
using System.Runtime.CompilerServices;
using Blu4Net.Channel;

namespace Blu4Net;

public sealed class PlayQueue
{
    private readonly BluChannel _channel;

    internal PlayQueue(BluChannel channel, IObservable<object> changes)
    {
        _channel = channel;
        Changes = changes;
    }

    /// <summary>Fires when the player reports a new queue version.</summary>
    public IObservable<object> Changes { get; }

    public async Task<PlayQueueInfo> GetInfo()
    {
        var playlist = await _channel.Get("/Playlist?start=0&end=0").ConfigureAwait(false);
        return new PlayQueueInfo(BluChannel.Text(playlist, "name"), int.TryParse(BluChannel.Text(playlist, "length"), out var length) ? length : 0);
    }

    /// <summary>Reads the queue a page at a time.</summary>
    public async IAsyncEnumerable<IReadOnlyList<PlayQueueSong>> GetSongs(int pageSize, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        for (var start = 0; ; start += pageSize)
        {
            var playlist = await _channel.Get($"/Playlist?start={start}&end={start + pageSize - 1}", cancellationToken).ConfigureAwait(false);
            var songs = playlist.Elements("song")
                .Select(song => new PlayQueueSong(int.Parse(BluChannel.Text(song, "id"), CultureInfo.InvariantCulture), (string?)song.Element("title"), (string?)song.Element("art"), (string?)song.Element("alb"), (string?)song.Attribute("service")))
                .ToArray();
            if (songs.Length == 0)
                yield break;
            yield return songs;
            if (songs.Length < pageSize)
                yield break;
        }
    }

    public Task Move(int from, int to) => _channel.Get($"/Move?old={from}&new={to}");
    public Task Remove(int id) => _channel.Get($"/Delete?id={id}");
    public Task Clear() => _channel.Get("/Clear");
    public Task Save(string name) => _channel.Get($"/Save?name={Uri.EscapeDataString(name)}");
    public Task PlayIndex(int id) => _channel.Get($"/Play?id={id}");
}
