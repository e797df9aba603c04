/*
 * Each test loads its own PluginHost with await using, so the host is disposed when the test ends,
 * even when an assertion fails. Most tests start a fake player, connect a component to it, take
 * one capability by interface and check what it does, through later reads or through the
 * notifications the host collects. Discovery and connection failure are tested without a connected
 * component. Some calls return a result object rather than throwing, so those tests assert
 * IsSuccess where another API might throw.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;

namespace ValsaNia.BluOSPlugin.Tests;

public class BluOSPluginTests
{
    [Fact]
    public async Task IdentifyByAddress_GivesARegistrationThatIsRegisteredOnceSaved()
    {
        await using var host = await PluginHost.LoadAsync();
        var player = host.StartPlayer();

        // The address string is host and port only, with no scheme, and the same text comes back
        // as HostName.
        var registration = await host.Discovery.FindByAddressAsync($"127.0.0.1:{player.Port}", CancellationToken.None);

        // Comparing tuples checks four fields in one assertion, and a failure prints both tuples.
        // The null-forgiving operator means a null registration fails here with an exception, not
        // as an assertion.
        Assert.Equal(("Bluesound", "NODE", $"127.0.0.1:{player.Port}", player.Name), (registration!.BrandName, registration.ModelName, registration.HostName, registration.DisplayName));
        // Assert.Single fails if loading the plug-in registered zero ecosystems or more than one.
        Assert.Equal("bluos", Assert.Single(host.Ecosystems).Id);
        // Saving the registration as a favourite is what makes it show up in host.Registrations.
        // The check below expects exactly one entry with the same Id.
        host.AddFavorite(new FavoriteDevice(registration.Id, "BluOSFeature", registration.DisplayName, registration.ComponentTypes,
            registration.BrandName, registration.ModelName, "", registration.MacAddress!, registration.HostName, 1));
        Assert.Equal(registration.Id, Assert.Single(host.Registrations).Id);
    }

    [Fact]
    public async Task UnreachableAddress_IsReportedAsAStatusChangeNotThrown()
    {
        await using var host = await PluginHost.LoadAsync();
        // Binding to port 0 makes the OS pick a free port. Stopping the listener at once leaves
        // that port with nothing listening, so the connection below is refused.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The registration is built directly instead of through discovery, because discovery could
        // not find a player that does not answer.
        var registration = new Features.BluOSSupport.Services.BluOSAudioComponentRegistration("id", (Features.BluOSSupport.BluOSSupport)host.Feature,
            "Bluesound", "NODE", $"127.0.0.1:{port}", "905682000001", "Gone", null);
        var component = registration.Provider.CreateFrom(registration);

        // StartConnecting is awaited without a try block, so any exception thrown here fails the
        // test. The failure must appear only as the status and the notification checked below.
        await component.StartConnecting(CancellationToken.None);

        Assert.Equal(AudioComponentStatus.NotConnected, component.Status);
        // Last() takes the most recent status notification, so an earlier notification without an
        // error does not satisfy the check.
        Assert.NotNull(host.Notifications.OfType<AudioComponentStatusChangedNotification>().Last().Error);
    }

    [Fact]
    public async Task VolumeAndMute_StayBelowTheLimitAndAreReportedByTheStatusStream()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var volume = host.Capability<IVolumeControlCapability>(component);

        // The second argument is null here, and 55 is the percentage the fake player reports after
        // a 4 dB step.
        Assert.Equal(55, await volume.AdjustVolumeDb(4, null));
        // A +10 dB step with a second argument of -30 reads back as exactly -30 dB. The test's
        // name describes this as the limit.
        await volume.AdjustVolumeDb(10, -30);
        Assert.Equal(-30, (await volume.GetVolume())!.Decibel);
        await volume.ToggleMute();

        Assert.True((await volume.GetVolume())!.IsMuted);
        // The mute is checked twice. GetVolume must report it at once, while a
        // VolumeChangedNotification is only awaited through Eventually, because it comes later
        // from the player's status stream rather than from the ToggleMute call.
        await PluginHost.Eventually(() => Task.FromResult(host.Notifications.OfType<VolumeChangedNotification>().Any(n => n.IsMuted)));
    }

    [Fact]
    public async Task InputSelection_SwitchesToAnInput()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var inputs = host.Capability<IInputSelectionCapability>(component);

        var sources = await inputs.GetInputSources();
        var result = await inputs.SetActiveInputSourceById("input1");

        // The pattern checks id, display name and transport in one match, so the optical input
        // must be mapped to AudioSourceTransport.Optical.
        Assert.Contains(sources, s => s is { Id: "input1", Name: "Optical Input", Transport: AudioSourceTransport.Optical });
        // Assert.Single fails if input0 is listed twice, not only when it is missing.
        Assert.Single(sources, s => s.Id == "input0");
        Assert.True(result.IsSuccess);
        Assert.Equal("input1", await inputs.GetActiveInputSourceId());
    }

    [Fact]
    public async Task InputSelection_FallsBackToTheMusicServiceEntry()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var inputs = host.Capability<IInputSelectionCapability>(component);

        // Spotify:connect is a music-service id, not a capture input, yet switching to it succeeds
        // and is reported back as the active id.
        Assert.True((await inputs.SetActiveInputSourceById("Spotify:connect")).IsSuccess);
        Assert.Equal("Spotify:connect", await inputs.GetActiveInputSourceId());
        // An id that matches nothing gives a failed result instead of an exception.
        Assert.False((await inputs.SetActiveInputSourceById("Nowhere:1")).IsSuccess);
    }

    [Fact]
    public async Task PlaybackControl_SeeksPausesAndSkips()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var playback = host.Capability<IPlaybackControlCapability>(component);
        var position = host.Capability<IPlaybackPositionControlCapability>(component);
        // Starting preset 2 fills the queue, so seeking and skipping have a track to work on.
        await host.Capability<IPresetCapability>(component).StartPreset(2);

        await position.SeekTo(120);
        // The range 120 to 122 allows for playback moving on between the seek and the read.
        Assert.InRange((await position.GetPosition())!.Value, 120, 122);
        await playback.Pause();
        Assert.False(await position.IsPlaying());
        await playback.NextTrack();

        Assert.True(await position.IsPlaying());
        // StartsWith is used because the track name can carry more text after the title.
        Assert.StartsWith("Freddie Freeloader", (await host.Capability<INowPlayingUpdatesCapability>(component).GetWhatsNowPlaying())!.TrackName);
    }

    [Fact]
    public async Task NowPlaying_FollowsTheStationTheStatusStreamReports()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());

        await host.Capability<IPresetCapability>(component).StartPreset(1);

        var now = await host.Capability<INowPlayingUpdatesCapability>(component).GetWhatsNowPlaying();
        // The tuple checks the track name, the playing flag and the source service in one
        // assertion.
        Assert.Equal(("Jazz24, Live radio", true, "TuneIn"), (now!.TrackName, now.IsPlaying, now.Source));
        // The name check uses StartsWith on the notification, while the read above compares the
        // full name.
        await PluginHost.Eventually(() => Task.FromResult(host.Notifications.OfType<NowPlayingChangedNotification>().Any(n => n.CurrentTrackInfo.TrackName!.StartsWith("Jazz24"))));
    }

    [Fact]
    public async Task Presets_AreListedWithArtworkAndAnUnknownOneIsRefused()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        // This capability is requested for AudioComponentType.Amplifier, while other tests use the
        // call without a type argument.
        var presets = host.Capability<IPresetCapability>(component, AudioComponentType.Amplifier);

        var list = await presets.GetPresets();

        Assert.Equal(["Jazz24", "Kind of Blue"], list.Select(p => p.Name));
        // The image query must end with followRedirects=1, so the preset artwork URI carries that
        // parameter last.
        Assert.EndsWith("followRedirects=1", list.First().Image!.Query);
        // An unknown preset number gives a failed result, not an exception.
        Assert.False((await presets.StartPreset(99)).IsSuccess);
    }

    [Fact]
    public async Task Queue_IsListedEditedAndCleared()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var queue = host.Capability<IQueueCapability>(component);
        await host.Capability<IPresetCapability>(component).StartPreset(2);

        // MoveTrackAsync takes numeric positions, while RemoveTrackAsync takes a string id. Both
        // edits must be applied before the full state is read.
        await queue.MoveTrackAsync(2, 0);
        await queue.RemoveTrackAsync("1");
        await queue.ToggleShuffleAsync();
        var state = await queue.GetFullQueueStateAsync();

        Assert.Equal(["Blue in Green", "Freddie Freeloader"], state!.Tracks.Select(t => t.Title));
        Assert.True(state.IsShuffleEnabled);
        // After clearing, the full state is still not null (the test dereferences it) and its
        // track list is empty.
        await queue.ClearQueueAsync();
        Assert.Empty((await queue.GetFullQueueStateAsync())!.Tracks);
    }

    [Fact]
    public async Task QueuePreview_ListsTheTracksAfterTheOnePlaying()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var queue = host.Capability<IQueueCapability>(component);
        await host.Capability<IPresetCapability>(component).StartPreset(2);

        // Playing the track at "1" moves the preview on. Only the tracks after it are listed, so
        // one remaining track gives TotalCount 1 with CurrentTrackIndex 1.
        await queue.PlayTrackAtPositionAsync("1");
        var state = await queue.GetQueueStateAsync();

        Assert.Equal(["Blue in Green"], state!.Tracks.Select(t => t.Title));
        Assert.Equal((1, 1), (state.TotalCount, state.CurrentTrackIndex));
    }

    [Fact]
    public async Task BrowseAndSearch_FindAndPlayLibraryMusic()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var browse = host.Capability<IBrowseCapability>(component);

        var roots = await browse.GetRootCategoriesAsync(CancellationToken.None);
        // The albums are browsed from offset 0 with a page size of 25, and the Time Out album must
        // be on that page for the Single call below.
        var albums = await browse.BrowseAsync("LocalMusic:albums", 0, 25, CancellationToken.None);
        // The filter asks only for tracks and albums, and the assertions below expect no artists
        // back.
        var found = await host.Capability<ISearchCapability>(component).SearchAsync("blue", SearchResultTypeFilter.Tracks | SearchResultTypeFilter.Albums, CancellationToken.None);
        await browse.PlayItemAsync(albums.Items.Single(i => i.Name == "Time Out"), PlaybackAction.PlayNow, CancellationToken.None);

        Assert.Equal(["Library", "TuneIn"], roots.Select(r => r.Name));
        Assert.Equal(["Blue in Green", "Blue Rondo a la Turk"], found.Tracks.Select(t => t.Name));
        Assert.Equal("Kind of Blue", Assert.Single(found.Albums).Name);
        Assert.Empty(found.Artists);
        // Playing the album with PlayNow changes what is playing at once, and its first track,
        // Take Five, is reported.
        Assert.StartsWith("Take Five", (await host.Capability<INowPlayingUpdatesCapability>(component).GetWhatsNowPlaying())!.TrackName);
    }

    [Fact]
    public async Task LocalFilePlayback_MakesThePlayerFetchTheStream()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var files = host.Capability<ILocalFilePlaybackCapability>(component);
        using var server = new HttpListener();
        // The same free-port trick gives the HttpListener a port that nothing else is using.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // GetContextAsync is started before the play call, so the player's request is not missed.
        // WaitAsync below limits the wait to five seconds.
        var request = server.GetContextAsync();

        await files.PlayLocalFileAsync(new Uri($"http://127.0.0.1:{port}/stream/My Song.flac?token=a&b=c"), "My Song");

        var context = await request.WaitAsync(TimeSpan.FromSeconds(5));
        // The space in the file name reaches the server encoded as %20, while the query string,
        // ampersands included, arrives unchanged.
        Assert.Equal("/stream/My%20Song.flac?token=a&b=c", context.Request.RawUrl);
        // The listener answers with 1000 zero bytes and a non-blocking close, so the player gets a
        // body to play.
        context.Response.Close(new byte[1000], false);
        // The upper-case extension without a dot is accepted.
        Assert.True(files.SupportsFileExtension("FLAC"));
        Assert.StartsWith("My Song.flac", (await host.Capability<INowPlayingUpdatesCapability>(component).GetWhatsNowPlaying())!.TrackName);
    }

    [Fact]
    public async Task Grouping_AddsAndRemovesASlave()
    {
        await using var host = await PluginHost.LoadAsync();
        var master = await host.ConnectAsync(host.StartPlayer());
        // The second fake player gets its own MAC address, so it counts as a separate device from
        // the first.
        var slave = await host.ConnectAsync(host.StartPlayer("90:56:82:00:00:02"));
        var link = host.Capability<IDeviceLinkCapability>(master);

        Assert.True((await link.LinkToAsync(slave.Id)).IsSuccess);

        // The member list has the leader first and the linked player after it, each with its
        // component id and role.
        Assert.Equal([new DeviceLinkMember(master.Id, DeviceLinkRole.Leader), new DeviceLinkMember(slave.Id, DeviceLinkRole.Member)], (await link.GetLinkStateAsync()).Members);
        Assert.True(await host.Capability<IDeviceGroupStatusCapability>(slave).GetIsGroupedAsync());
        await link.UnlinkFromAsync(slave.Id);
        // After unlinking, the master no longer reports itself as grouped.
        Assert.False(await host.Capability<IDeviceGroupStatusCapability>(master).GetIsGroupedAsync());
    }

    [Fact]
    public async Task DeviceSettings_AreReadAndSaved()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var settings = host.Capability<IDeviceSettingsCapability>(component);

        var groups = await settings.GetSettings();
        var audio = groups.Single(g => g.Id == "audio");
        // Link settings are left out, and every other audio setting is sent with its current value
        // except replayGain and crossfade, which get new values.
        await settings.ApplySettings("audio", audio.Settings.Where(s => s.Kind != DeviceSettingKind.Link)
            .ToDictionary(s => s.Id, s => s.Id == "replayGain" ? "album" : s.Id == "crossfade" ? "true" : s.Value));

        Assert.Equal(["player", "audio", "network"], groups.Select(g => g.Id));
        // The eq- controls are not listed among the audio settings. The sound-control test below
        // reaches them through ISoundControlCapability.
        Assert.DoesNotContain(audio.Settings, s => s.Id.StartsWith("eq-"));
        var saved = (await settings.GetSettings()).Single(g => g.Id == "audio").Settings;
        Assert.Equal(("album", "true"), (saved.Single(s => s.Id == "replayGain").Value, saved.Single(s => s.Id == "crossfade").Value));
        // This call differs from the accepted one only in leaving out the other audio settings,
        // and it is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.ApplySettings("audio", new Dictionary<string, string> { ["replayGain"] = "album" }));
    }

    [Fact]
    public async Task SoundControls_FollowTheToneSwitch()
    {
        await using var host = await PluginHost.LoadAsync();
        var component = await host.ConnectAsync(host.StartPlayer());
        var sound = host.Capability<ISoundControlCapability>(component);

        var before = await sound.GetSoundControls();
        // Bass is refused while the tone switch is off, which matches IsEnabled being false in the
        // controls read before.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sound.SetSoundControlValue("eq-bass", 2));
        await sound.SetSoundControlValue("eq-switch", 1);
        await sound.SetSoundControlValue("eq-bass", 2.5);

        Assert.Equal(["eq-switch", "eq-bass", "eq-treble", "balance"], before.Select(c => c.Id));
        Assert.False(before.Single(c => c.Id == "eq-bass").IsEnabled);
        var bass = (await sound.GetSoundControls()).Single(c => c.Id == "eq-bass");
        Assert.Equal((2.5, true, SoundControlCommonType.Bass), (bass.Value, bass.IsEnabled, bass.CommonType));
        // 2.3 is refused with ArgumentOutOfRangeException, even though 2.5 was accepted a few
        // lines earlier.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => sound.SetSoundControlValue("eq-bass", 2.3));
    }
}
