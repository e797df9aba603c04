/*
 * Runs the Media Browser's services against a BluOS player that MediaBrowserHost starts, and
 * checks navigation, cross-device search and browse, favourites, the file browser, local file
 * playback and the local stream server. xUnit builds a new instance for each test, so each gets
 * its own host from InitializeAsync and its own temporary folder, both removed in DisposeAsync. UI
 * tests run inside MediaBrowserHost.UiAsync, anything that settles asynchronously is polled with
 * Eventually, and the player's HTTP endpoints are read through the shared HttpClient to see what
 * reached the device.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using ValsaNia.MediaBrowserPlugin.Avalonia;
using ValsaNia.Features.MediaBrowser.Services;
using ValsaNia.Features.MediaBrowser.UI;
using Xunit;

namespace ValsaNia.MediaBrowser.Tests;

/// <summary>
/// The Media Browser's services as its plug-in registers them, against a BluOS stand-in player
/// that the BluOS plug-in connects to on 127.0.0.1.
/// </summary>
public sealed class DeviceTests : IAsyncLifetime
{
    private MediaBrowserHost _host = null!;
    /// <summary>
    /// The folder is created with a unique name when the instance is built, before InitializeAsync
    /// runs.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("media-browser-").FullName;
    /// <summary>
    /// One HttpClient serves every test, so its pooled connections are reused rather than opened
    /// per request.
    /// </summary>
    private static readonly HttpClient Http = new();

    public async Task InitializeAsync() => _host = await MediaBrowserHost.StartAsync(withPlayer: true);

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Writes length bytes counting 0, 1, 2 and wrapping at 256, so a range can be checked by
    /// value: bytes 10 to 19 of the file hold 10 to 19.
    /// </summary>
    private string MakeFile(string name, int length = 1000)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)i).ToArray());
        return path;
    }

    [Fact]
    public Task BrowsesTheSourcesOfADeviceInTheNavigationTree() => MediaBrowserHost.UiAsync(async () =>
    {
        using var model = new MediaBrowserWindowViewModel<IImage, IBrush>(_host.MediaBrowser);
        // Devices reach the tree asynchronously, so the test waits for the player's node before
        // expanding it.
        await MediaBrowserHost.Eventually(() => model.NavTreeNodes.Any(node => node.AudioComponentId == _host.Player.Id));
        var device = model.NavTreeNodes.Single(node => node.AudioComponentId == _host.Player.Id);

        await model.ExpandNavNodeAsync(device);
        var library = device.Children.Single(node => node.DisplayName == "Library");
        await model.ExpandNavNodeAsync(library);

        Assert.Contains(library.Children, node => node.DisplayName == "Albums");
    });

    [Fact]
    public Task BackWhileAContainerLoadsKeepsTheRestoredListing() => MediaBrowserHost.UiAsync(async () =>
    {
        using var model = new MediaBrowserWindowViewModel<IImage, IBrush>(_host.MediaBrowser);
        await MediaBrowserHost.Eventually(() => model.NavTreeNodes.Any(node => node.AudioComponentId == _host.Player.Id));
        var device = model.NavTreeNodes.Single(node => node.AudioComponentId == _host.Player.Id);
        await model.ExpandNavNodeAsync(device);
        var library = device.Children.Single(node => node.DisplayName == "Library");
        await model.ExpandNavNodeAsync(library);
        await model.OnNavNodeSelectedAsync(library.Children.Single(node => node.DisplayName == "Albums"));
        await MediaBrowserHost.Eventually(() => model.BrowseResults.Any(item => item.Name == "Time Out"));

        // Opening Time Out and going back at once races the album load against the restored
        // listing; the delay gives a late album listing time to overwrite the results, which the
        // asserts then rule out.
        model.ActivateContentItemCommand.Execute(model.BrowseResults.Single(item => item.Name == "Time Out"));
        model.GoBackCommand.Execute(null);
        await Task.Delay(1000);

        Assert.Contains(model.BrowseResults, item => item.Name == "Time Out");
        Assert.DoesNotContain(model.BrowseResults, item => item.Name == "Take Five");
        Assert.False(model.IsLoading);
    });

    [Fact]
    public async Task SearchesAcrossDevicesAndLeavesOutExcludedDevices()
    {
        var search = _host.Get<CrossDeviceSearchAggregator>();

        var found = await search.SearchAsync("Blue", CancellationToken.None);
        // Excluding the player's id drops its results, and with no other device the excluded
        // search finds nothing.
        var excluded = await search.SearchAsync("Blue", CancellationToken.None, new HashSet<string> { _host.Player.Id });

        Assert.Contains(found.Tracks, track => track.Name == "Blue in Green" && track.AudioComponentId == _host.Player.Id);
        Assert.Equal(0, excluded.TotalCount);
    }

    [Fact]
    public async Task QueueActionsOnABrowsedTrackReachTheDevice()
    {
        var browse = _host.Get<CrossDeviceBrowseAggregator>();
        // Album containers are addressed as "LocalMusic:album/" plus the album name.
        var album = await browse.BrowseAsync(_host.Player.Id, "LocalMusic:album/Time Out", 0, 50, CancellationToken.None);
        var track = album.Items.First(item => item.Name == "Take Five");

        // The three actions leave three entries, which the player's /Playlist reports as
        // length="3".
        foreach (var action in new[] { PlaybackAction.PlayNow, PlaybackAction.PlayNext, PlaybackAction.AddToQueue })
            await browse.PlayItemAsync(track, action, CancellationToken.None);

        var queue = await Http.GetStringAsync($"http://127.0.0.1:{_host.PlayerPort}/Playlist");
        Assert.Contains("length=\"3\"", queue);
    }

    [Fact]
    public Task FavouritesAddAndRemoveASourceContainerAndAFolder() => MediaBrowserHost.UiAsync(async () =>
    {
        var sources = _host.Get<BrowseSourceFavoritesService>();
        var folders = _host.Get<FileBrowserService>();
        var album = new BrowseSourceFavorite(_host.Player.Id, "LocalMusic:album/Time Out", "Time Out", BrowseItemType.Album, "BluOS", "Living Room", null);

        // AddFavorite returns true for a new favourite; the added folder becomes the only
        // favourite entry, marked as a shortcut.
        Assert.True(sources.AddFavorite(album));
        folders.AddFavoriteFolder(_folder);
        Assert.True(sources.IsFavorite(_host.Player.Id, album.ContainerId));
        Assert.True(Assert.Single(folders.GetFavoriteEntries()).IsFavoriteShortcut);

        // The album's link in the view's ☆ Favorites flyout closes the flyout and opens the album.
        using var view = new MediaBrowserView(_host.MediaBrowser);
        new Window { Content = view }.Show();
        var favorites = view.FindControl<Button>("FavoritesButton")!;
        favorites.Flyout!.ShowAt(favorites);
        var link = ((Control)((Flyout)favorites.Flyout).Content!).GetVisualDescendants().OfType<Button>().Single(button => button.Content is "Time Out");
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(link)).Invoke();
        var model = (MediaBrowserWindowViewModel<IImage, IBrush>)view.DataContext!;
        // Both must hold: the flyout closed and the album's tracks listed.
        await MediaBrowserHost.Eventually(() => !favorites.Flyout.IsOpen && model.BrowseResults.Any(item => item.Name == "Take Five"));

        // RemoveFavorite returns true when it removed the favourite, and afterwards neither list
        // still holds the album or the folder.
        Assert.True(sources.RemoveFavorite(_host.Player.Id, album.ContainerId));
        folders.RemoveFavoriteFolder(_folder);
        Assert.Empty(sources.GetFavorites());
        Assert.False(folders.IsFavoriteFolder(_folder));
    });

    [Fact]
    public void FileBrowserListsFoldersThenPlayableFiles()
    {
        var files = _host.Get<FileBrowserService>();
        Directory.CreateDirectory(Path.Combine(_folder, "Live"));
        MakeFile("b.flac");
        MakeFile("a.mp3");
        MakeFile("notes.txt");
        MakeFile(".hidden.mp3");

        // Folders come before files and each group is sorted by name; notes.txt and the dot-named
        // .hidden.mp3 are left out, and GetPlayableFiles returns full paths in the same order.
        var listing = files.Browse(_folder);

        Assert.Null(listing.ErrorMessage);
        Assert.Equal(["Live", "a.mp3", "b.flac"], listing.Items.Select(entry => entry.Name));
        Assert.Equal([Path.Combine(_folder, "a.mp3"), Path.Combine(_folder, "b.flac")], files.GetPlayableFiles(_folder));
        // The home entries end with the two shell: places for this PC and the network.
        Assert.Equal(["shell:ThisPC", "shell:Network"], files.GetHomeEntries().TakeLast(2).Select(entry => entry.FullPath));
    }

    [Fact]
    public async Task PlaysALocalFileAndAFolderOnTheDevice()
    {
        var playback = _host.Get<LocalFilePlaybackService>();
        var sessions = _host.Get<IValsaNiaStreamPlaybackSessions>();
        var file = MakeFile("Take Five.mp3");
        MakeFile("So What.flac");

        // PlayAsync returns the number of tracks it started: 1 for a file, and 2 for the folder,
        // which holds only the .mp3 and the .flac.
        Assert.Equal(1, await playback.PlayAsync(_host.Player.Id, file, CancellationToken.None));
        // The player fetched /media/{token}/{name} over loopback, so the session knows its track.
        await MediaBrowserHost.Eventually(() => sessions.GetNowPlayingOverride(_host.Player.Id)?.TrackName == "Take Five");
        // The file's stream URL is taken from the player's status so the test can later check it
        // is no longer served.
        var fileStream = XElement.Parse(await Http.GetStringAsync($"http://127.0.0.1:{_host.PlayerPort}/Status")).Element("streamUrl")!.Value;

        Assert.Equal(2, await playback.PlayAsync(_host.Player.Id, _folder, CancellationToken.None));
        // This time it fetched the folder's /playlist/{token}/{name}.m3u8.
        await MediaBrowserHost.Eventually(() => sessions.GetQueueStateOverride(_host.Player.Id, fullQueue: true)?.TotalCount == 2);
        // The folder's session replaced the file's, so the file's link is no longer served.
        using var replaced = await Http.GetAsync(fileStream);
        // The replaced session's URL answers 410 Gone, whereas an unknown token answers 404 in the
        // stream server test.
        Assert.Equal(HttpStatusCode.Gone, replaced.StatusCode);
    }

    [Fact]
    public async Task AnotherUrlStreamOnTheDeviceEndsTheLocalFileSession()
    {
        var sessions = _host.Get<IValsaNiaStreamPlaybackSessions>();
        await _host.Get<LocalFilePlaybackService>().PlayAsync(_host.Player.Id, MakeFile("Take Five.mp3"), CancellationToken.None);
        await MediaBrowserHost.Eventually(() => sessions.GetNowPlayingOverride(_host.Player.Id) is not null);
        // Past the session's 10-second start-up grace, an unmatched URL stream is something else.
        await Task.Delay(TimeSpan.FromSeconds(10));

        // A URL the session did not hand out counts as another stream, even on the player's own
        // port.
        var radio = $"http://127.0.0.1:{_host.PlayerPort}/Artwork?service=TuneIn&id=s24";
        await Http.GetStringAsync($"http://127.0.0.1:{_host.PlayerPort}/Play?url={Uri.EscapeDataString(radio)}");

        await MediaBrowserHost.Eventually(() => sessions.GetNowPlayingOverride(_host.Player.Id) is null);
    }

    [Fact]
    public async Task PlayingAFolderWithoutSupportedFilesStartsNoSession()
    {
        MakeFile("notes.txt");

        // A folder with no supported files throws InvalidOperationException and leaves no queue
        // override for the player.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.Get<LocalFilePlaybackService>().PlayAsync(_host.Player.Id, _folder, CancellationToken.None));

        Assert.Null(_host.Get<IValsaNiaStreamPlaybackSessions>().GetQueueStateOverride(_host.Player.Id, fullQueue: true));
    }

    [Fact]
    public async Task StreamServerServesRangesAndPlaylistsAndRefusesUnknownTokens()
    {
        var server = _host.Get<LocalFileStreamServer>();
        var first = MakeFile("a.mp3");
        var second = MakeFile("b.flac");
        var uri = await server.CreateStreamUriAsync(first, "127.0.0.1", CancellationToken.None);

        // Range 10 to 19 is inclusive: the answer is 206 with Content-Range "bytes 10-19/1000" and
        // the ten bytes 10 to 19 that MakeFile wrote.
        using var request = new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { Range = new RangeHeaderValue(10, 19) } };
        using var partial = await Http.SendAsync(request);
        var playlist = await server.CreatePlaylistUriAsync([first, second], "Mix", "127.0.0.1", CancellationToken.None);
        // start=1 begins the playlist at the second file, so a.mp3, the first, is absent from the
        // answer.
        var fromSecond = await Http.GetStringAsync(new UriBuilder(playlist) { Query = "start=1" }.Uri);
        // An unknown token under /media/ answers 404.
        using var unknown = await Http.GetAsync(new Uri(uri, "/media/unknown-token/a.mp3"));

        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("bytes 10-19/1000", partial.Content.Headers.ContentRange!.ToString());
        Assert.Equal(Enumerable.Range(10, 10).Select(i => (byte)i), await partial.Content.ReadAsByteArrayAsync());
        Assert.Contains(uri.AbsoluteUri, await Http.GetStringAsync(playlist));
        Assert.StartsWith("#EXTM3U", fromSecond);
        Assert.DoesNotContain("a.mp3", fromSecond);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
