/*
 * Each test builds its own SpotifyHost, which loads the plug-in against a local web API server. It
 * then drives the plug-in either through the settings view model or through the capabilities of a
 * player linked by LinkAsync. Assertions check three things: the values the capabilities return,
 * the request lines the server recorded as "METHOD path?query", and the calls captured by host
 * fakes such as the registry and the selection service. LinkAsync follows the same connect path as
 * the first test, so most tests start from a connected player whose library and playback state
 * come from the server's fixed data. The player is disposed before the host, whose disposal stops
 * the server.
 */
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Tests;

public class SpotifyPluginTests
{
    [Fact]
    public async Task Settings_page_links_the_account_with_a_client_id_through_the_local_callback()
    {
        using var host = new SpotifyHost();
        Assert.Equal("spotify", host.SettingsPage.Id);
        var model = host.Model;
        // Activate must come first. With no client id entered, CanConnect stays false.
        model.Activate();
        Assert.False(model.CanConnect);
        model.ClientId = SpotifyHost.ClientId;
        // Connecting runs the whole sign-in round trip, so the token exchange must show up among
        // the server's recorded requests.
        await model.ConnectAsync();
        Assert.Equal((true, "Connected to Spotify"), (model.IsConnected, model.StatusTitle));
        Assert.Contains(host.Api.Requests, r => r.StartsWith("POST /api/token"));
        // The tokens are written through the secret service's Set call. The host keeps them in
        // Secrets under the key "SpotifyTokens".
        Assert.Equal(SpotifyHost.ClientId, ((SpotifyTokens)host.Secrets["SpotifyTokens"]!).ClientId);
        // Single requires exactly one Register call. Its first argument is the registration handed
        // to the registry.
        Assert.IsType<SpotifyAudioComponentRegistration>(Fake.Of(host.Registry).Args("Register").Single()[0]);
        // The selection service receives the component type and the feature id, in that order.
        Assert.Equal([AudioComponentType.MusicPlayer, "ValsaNia.SpotifyPlugin.Features.Spotify"], Fake.Of(host.Selection).Args("SelectAsync").Single());
    }

    [Fact]
    public async Task Plays_pauses_skips_and_seeks()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var control = host.Capability<IPlaybackControlCapability>(player);
        var position = host.Capability<IPlaybackPositionControlCapability>(player);
        Assert.Equal(AudioComponentStatus.Connected, player.Status);
        await control.Play();
        Assert.True(await position.IsPlaying());
        // SeekTo takes seconds. The server sees milliseconds, so 90 becomes position_ms=90000, as
        // asserted below.
        await position.SeekTo(90);
        // The range of 90 to 92 leaves room for the position to advance while the track keeps
        // playing.
        Assert.InRange((await position.GetPosition())!.Value, 90, 92);
        await control.NextTrack();
        await control.Pause();
        Assert.False(await position.IsPlaying());
        Assert.Contains("PUT /v1/me/player/seek?position_ms=90000", host.Api.Requests);
        Assert.Contains("POST /v1/me/player/next", host.Api.Requests);
        player.Dispose();
    }

    [Fact]
    public async Task Reports_now_playing_and_toggles_the_like()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var nowPlaying = await host.Capability<INowPlayingUpdatesCapability>(player).GetWhatsNowPlaying();
        // The current track is liked at the start, so the toggle below removes it.
        Assert.Equal(("Sunson", "Nils Frahm", true), (nowPlaying!.TrackName, nowPlaying.Artists, nowPlaying.IsLiked));
        Assert.EndsWith("images/al1.png", nowPlaying.AlbumArtUrl);
        await host.Capability<IToggleLikeSongCapability>(player).ToggleLikeCurrentSong();
        Assert.False((await host.Capability<INowPlayingUpdatesCapability>(player).GetWhatsNowPlaying())!.IsLiked);
        // The track URI "spotify:track:tr1" is percent-encoded in the query, with each ':' written
        // as %3A.
        Assert.Contains("DELETE /v1/me/library?uris=spotify%3Atrack%3Atr1", host.Api.Requests);
        player.Dispose();
    }

    [Fact]
    public async Task Moves_playback_to_another_connect_device()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var devices = host.Capability<IPlaybackDeviceSelectionCapability>(player);
        var listed = await devices.GetAvailablePlaybackDevices();
        // Devices come back in the server's order, each with its mapped device type and whether it
        // is the active one.
        Assert.Equal([("Kitchen", PlaybackDeviceType.Speaker, true), ("MacBook", PlaybackDeviceType.Computer, false)], listed.Select(d => (d.Name, d.Type, d.IsActive)));
        Assert.True((await devices.SetActivePlaybackDevice("dev-mac")).IsSuccess);
        await Task.Delay(2100); // the service keeps the device list for two seconds
        // The list is read only after the cache has expired, so it reflects the switch to
        // "dev-mac".
        Assert.Equal("MacBook", (await devices.GetAvailablePlaybackDevices()).Single(d => d.IsActive).Name);
        player.Dispose();
    }

    [Fact]
    public async Task Queues_a_track_and_cycles_shuffle_and_repeat()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var browse = host.Capability<IBrowseCapability>(player);
        var queue = host.Capability<IQueueCapability>(player);
        // Offset 0 and limit 50 fetch the first page of the liked-songs category.
        var liked = await browse.BrowseAsync("spotify:root:liked-songs", 0, 50, CancellationToken.None);
        // AddToQueue appends the track without interrupting what is playing.
        await browse.PlayItemAsync(liked.Items.Single(i => i.Name == "Eden"), PlaybackAction.AddToQueue, CancellationToken.None);
        await queue.ToggleShuffleAsync();
        // A single cycle step from the starting mode leaves repeat at All, as asserted below.
        await queue.CycleRepeatModeAsync();
        var state = await queue.GetQueueStateAsync();
        // The queued track comes first, followed by the next track of the playing context.
        Assert.Equal(["Eden", "My Friend the Forest"], state!.Tracks.Select(t => t.Title));
        Assert.Equal((true, QueueRepeatMode.All, "All Melody"), (state.IsShuffleEnabled, state.RepeatMode, state.Tracks[0].SourceName));
        // Playing by URI jumps to that queued track, and now-playing then reports it.
        await queue.PlayTrackAtPositionAsync("spotify:track:tr2");
        Assert.Equal("My Friend the Forest", (await host.Capability<INowPlayingUpdatesCapability>(player).GetWhatsNowPlaying())!.TrackName);
        player.Dispose();
    }

    [Fact]
    public async Task Adding_an_album_to_the_queue_keeps_the_current_playback()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var browse = host.Capability<IBrowseCapability>(player);
        var albums = await browse.BrowseAsync("spotify:root:saved-albums", 0, 50, CancellationToken.None);
        await browse.PlayItemAsync(albums.Items.Single(i => i.Name == "Esja"), PlaybackAction.AddToQueue, CancellationToken.None);
        // Queuing a whole album leaves the current track unchanged.
        Assert.Equal("Sunson", (await host.Capability<INowPlayingUpdatesCapability>(player).GetWhatsNowPlaying())!.TrackName);
        player.Dispose();
    }

    [Fact]
    public async Task Browses_the_library_and_playlist_album_and_artist_pages()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var browse = host.Capability<IBrowseCapability>(player);
        // Returns the names of the first page, up to 50 items, for a browse id.
        async Task<string[]> Names(string id) => (await browse.BrowseAsync(id, 0, 50, CancellationToken.None)).Items.Select(i => i.Name).ToArray();
        Assert.Equal(["Liked Songs", "Saved Albums", "My Playlists"], (await browse.GetRootCategoriesAsync(CancellationToken.None)).Select(c => c.Name));
        Assert.Equal(["Sunson", "Time (You and I)", "Eden"], await Names("spotify:root:liked-songs"));
        Assert.Equal(["Mordechai", "Esja"], await Names("spotify:root:saved-albums"));
        Assert.Equal(["Evening Piano", "Road Trip"], await Names("spotify:root:playlists"));
        Assert.Equal(["Sunson", "Eden", "Glass"], await Names("spotify:playlist:pl1"));
        Assert.Equal(["Eden", "Glass"], await Names("spotify:album:al3"));
        Assert.Equal(["Mordechai"], await Names("spotify:artist:ar2"));
        // A followed playlist's tracks are not shared (403): the page says so instead of failing.
        Assert.StartsWith("Spotify only shares track lists", (await browse.BrowseAsync("spotify:playlist:pl2", 0, 50, CancellationToken.None)).StatusMessage);
        player.Dispose();
    }

    [Fact]
    public async Task Searches_and_plays_a_result()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        var search = host.Capability<ISearchCapability>(player);
        // Tracks and artists are requested together. Albums were not requested, so that list comes
        // back empty.
        var results = await search.SearchAsync("khruangbin", SearchResultTypeFilter.Tracks | SearchResultTypeFilter.Artists, CancellationToken.None);
        Assert.Equal(["Time (You and I)", "So We Won't Forget"], results.Tracks.Select(t => t.Name));
        Assert.Equal(["Khruangbin"], results.Artists.Select(a => a.Name));
        Assert.Empty(results.Albums);
        // Index 1 is the second track result, which is not the first in the list.
        await search.PlayItemAsync(results.Tracks[1], PlaybackAction.PlayNow, CancellationToken.None);
        Assert.Equal("So We Won't Forget", (await host.Capability<INowPlayingUpdatesCapability>(player).GetWhatsNowPlaying())!.TrackName);
        player.Dispose();
    }

    [Fact]
    public async Task A_refused_refresh_signs_out_and_keeps_the_client_id()
    {
        using var host = new SpotifyHost();
        var player = await host.LinkAsync();
        // From here on, the server refuses the refresh, so the next call that needs a fresh token
        // fails.
        host.Api.Revoke();
        // The capability reports no position instead of throwing.
        Assert.Null(await host.Capability<IPlaybackPositionControlCapability>(player).GetPosition());
        var service = host.Services.GetRequiredService<ISpotifyService>();
        Assert.Equal((false, SpotifyServiceStatus.NotLinked), (service.IsAuthenticated, service.Status));
        var saved = (SpotifyTokens)host.Secrets["SpotifyTokens"]!;
        // Signing out clears the refresh token to an empty string but keeps the client id in the
        // stored tokens.
        Assert.Equal((SpotifyHost.ClientId, ""), (saved.ClientId, saved.RefreshToken));
        // The last Unregister call removes the player's registration under the feature id.
        Assert.Equal("ValsaNia.SpotifyPlugin.Features.Spotify", Fake.Of(host.Registry).Args("Unregister").Last()[0]);
        player.Dispose();
    }

    [Fact]
    public async Task A_client_id_that_is_not_32_hex_characters_is_refused()
    {
        using var host = new SpotifyHost();
        var model = host.Model;
        model.Activate();
        model.ClientId = "my-spotify-app";
        // "my-spotify-app" is not 32 hex characters, so the id is invalid, the hint is shown, and
        // Connect stays disabled.
        Assert.Equal((false, true, false), (model.HasValidClientId, model.ShowClientIdHint, model.CanConnect));
        // The id is 32 characters long but ends in 'g', which is not a hex digit, so the service
        // refuses it without starting a login.
        Assert.Equal(SpotifyLoginResult.Failed, await host.Services.GetRequiredService<ISpotifyService>().StartLoginAsync("0123456789abcdef0123456789abcdeg", CancellationToken.None));
        // The refusal happens before any request reaches the server.
        Assert.Empty(host.Api.Requests);
    }
}
