// Stand-in for Blu4Net (not served by NuGet): the player's music-service tree, read through /Browse.
using System.Xml.Linq;
using Blu4Net.Channel;

namespace Blu4Net;

public sealed class MusicBrowser
{
    private readonly BluChannel _channel;

    internal MusicBrowser(BluChannel channel, XElement root)
    {
        _channel = channel;
        Entries = new MusicContentNode(channel, root).Entries;
    }

    /// <summary>The top level of the player's music services and inputs, read when connecting.</summary>
    public IReadOnlyList<MusicContentEntry> Entries { get; }

    public async Task<MusicContentNode> BrowseContent(string key) =>
        new(_channel, await _channel.Get($"/Browse?key={Uri.EscapeDataString(key)}").ConfigureAwait(false));

    /// <summary>Sends a play path the player gave out (for example "/Play?url=...") back to it.</summary>
    public Task PlayURL(string playUrl) => _channel.Get(playUrl);
}

public sealed class MusicContentNode
{
    private readonly BluChannel _channel;
    private readonly string _searchKey;

    internal MusicContentNode(BluChannel channel, XElement browse)
    {
        _channel = channel;
        _searchKey = (string?)browse.Attribute("searchKey") ?? "";
        ServiceName = (string?)browse.Attribute("serviceName");
        Entries = browse.Elements("item").Select(item => new MusicContentEntry(channel, item)).ToArray();
        Categories = browse.Elements("category")
            .Select(category => new MusicContentCategory((string?)category.Attribute("text") ?? "", category.Elements("item").Select(item => new MusicContentEntry(channel, item)).ToArray()))
            .ToArray();
    }

    public string? ServiceName { get; }
    public bool IsSearchable => _searchKey.Length > 0;
    public IReadOnlyList<MusicContentCategory> Categories { get; }
    public IReadOnlyList<MusicContentEntry> Entries { get; }

    public async Task<MusicContentNode> Search(string query)
    {
        if (!IsSearchable)
            throw new InvalidOperationException("This music service cannot be searched.");
        return new(_channel, await _channel.Get($"/Browse?key={Uri.EscapeDataString(_searchKey)}&q={Uri.EscapeDataString(query)}").ConfigureAwait(false));
    }
}

public sealed record MusicContentCategory(string Name, IReadOnlyList<MusicContentEntry> Entries);

public sealed class MusicContentEntry
{
    private readonly BluChannel _channel;

    internal MusicContentEntry(BluChannel channel, XElement item)
    {
        _channel = channel;
        Name = (string?)item.Attribute("text");
        Text2 = (string?)item.Attribute("text2");
        Type = (string?)item.Attribute("type");
        ImageUri = channel.ToUri((string?)item.Attribute("image"));
        BrowseKey = (string?)item.Attribute("browseKey");
        PlayURL = (string?)item.Attribute("playURL");
        AutoplayURL = (string?)item.Attribute("autoplayURL");
        ActionURL = (string?)item.Attribute("actionURL");
    }

    public string? Name { get; }
    public string? Text2 { get; }
    public string? Type { get; }
    public Uri? ImageUri { get; }
    public string? BrowseKey { get; }
    public string? PlayURL { get; }
    public string? AutoplayURL { get; }
    public string? ActionURL { get; }
    public bool IsResolvable => !string.IsNullOrEmpty(BrowseKey);

    public async Task<MusicContentNode> Resolve() =>
        new(_channel, await _channel.Get($"/Browse?key={Uri.EscapeDataString(BrowseKey ?? throw new InvalidOperationException("This entry cannot be opened."))}").ConfigureAwait(false));
}
