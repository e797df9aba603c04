using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.HeosPlugin.Features.HeosSupport;
using ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

namespace ValsaNia.HeosPlugin.Tests;

public class HeosPluginTests
{
    /// <summary>
    /// Single makes a component with no capability of type T, or more than one, fail the test.
    /// </summary>
    private static T Cap<T>(HeosAudioComponent component) => component.Capabilities.OfType<T>().Single();

    [Fact]
    public async Task Saved_device_is_registered_and_connects_to_its_player()
    {
        await using var host = new HeosHost();
        host.Favorites.Add(HeosHost.Favorite("127.0.0.1"));
        // ActivateAsync registers the saved favourite; the registration is read back from the
        // Register call the registry Fake recorded.
        await host.Support.ActivateAsync();
        var registration = (AudioComponentRegistration)Fake.Of(host.Registry).Calls.Single(c => c.Method == "Register").Args[0]!;
        Assert.Equal("127.0.0.1", registration.HostName);

        // The only discovery service is cast to the manual kind, and a lookup by address returns
        // the device's display name and MAC.
        var found = await ((IManualAudioComponentDiscoveryService)host.Support.GetAllAudioComponentDiscoveryServices().Single())
            .FindByAddressAsync("127.0.0.1", CancellationToken.None);
        Assert.Equal(("Living Room", "00:05:CD:00:00:01"), (found!.DisplayName, found.MacAddress));

        var component = await host.ConnectAsync();
        Assert.Equal(AudioComponentStatus.Connected, component.Status);
        // PlayerId 1 is the player that the default host and model resolve to.
        Assert.Equal(1, component.PlayerId);
    }

    [Fact]
    public async Task Receiver_volume_and_mute_go_through_its_telnet_control()
    {
        await using var host = new HeosHost();
        var volume = Cap<HeosVolumeControlCapability>(await host.ConnectAsync());
        // The step is added in dB to the receiver's level, so ending at 41.5 after +1.5 means the
        // receiver started at 40.
        await volume.AdjustVolumeDb(1.5, null);
        Assert.Equal(41.5, host.Device.Receiver.Volume);
        await volume.ToggleMute();
        Assert.True(host.Device.Receiver.Mute);
    }

    [Fact]
    public async Task Receiver_power_switches_to_standby_and_back()
    {
        await using var host = new HeosHost();
        var power = Cap<HeosPowerControlCapability>(await host.ConnectAsync());
        // Standby and PowerOn answer with results rather than exceptions, and GetPowerState reads
        // back Standby in between.
        Assert.True((await power.Standby()).IsSuccess);
        Assert.Equal(PowerState.Standby, await power.GetPowerState());
        Assert.True((await power.PowerOn()).IsSuccess);
        Assert.True(host.Device.Receiver.PowerOn);
    }

    [Fact]
    public async Task Input_selection_plays_a_physical_input_of_the_player()
    {
        await using var host = new HeosHost();
        var input = Cap<HeosInputSelectionCapability>(await host.ConnectAsync());
        // Input ids are paths such as "inputs/optical_in_1"; selecting one sets the stream's Mid
        // on Players[0].
        Assert.Contains(await input.GetInputSources(), source => source.Id == "inputs/optical_in_1");
        Assert.True((await input.SetActiveInputSourceById("inputs/optical_in_1")).IsSuccess);
        Assert.Equal("inputs/optical_in_1", host.Device.Players[0].Stream?.Mid);
    }

    [Fact]
    public async Task A_rejected_command_is_reported_not_thrown()
    {
        await using var host = new HeosHost();
        var input = Cap<HeosInputSelectionCapability>(await host.ConnectAsync());
        // The device refuses phono_in_1; the capability returns a failed result instead of
        // throwing, and no stream is set.
        var result = await input.SetActiveInputSourceById("inputs/phono_in_1");
        Assert.False(result.IsSuccess);
        Assert.Null(host.Device.Players[0].Stream);
    }

    /// <summary>Browses Local Music down to an album and starts it, as the browse page does.</summary>
    private static async Task<BrowseItem> PlayAlbumAsync(HeosAudioComponent component, string album, PlaybackAction action)
    {
        // Root categories are matched by exact name, and only the first page of 50 items is
        // searched for the album.
        var browse = Cap<HeosBrowseCapability>(component);
        var library = (await browse.GetRootCategoriesAsync(CancellationToken.None)).Single(c => c.Name == "Local Music");
        var item = (await browse.BrowseAsync(library.Id, 0, 50, CancellationToken.None)).Items.Single(i => i.Name == album);
        await browse.PlayItemAsync(item, action, CancellationToken.None);
        return item;
    }

    [Fact]
    public async Task Browse_and_search_find_and_queue_library_music()
    {
        await using var host = new HeosHost();
        // This host and model resolve to Players[1], which the later asserts inspect.
        var component = await host.ConnectAsync("localhost", "HEOS 1");
        var album = await PlayAlbumAsync(component, "Kind of Blue", PlaybackAction.PlayNow);
        var songs = await Cap<HeosBrowseCapability>(component).BrowseAsync(album.Id, 0, 50, CancellationToken.None);
        // Browsing the album's own id lists its tracks in album order.
        Assert.Equal(["So What", "Freddie Freeloader", "Blue in Green"], songs.Items.Select(i => i.Name));

        var search = Cap<HeosSearchCapability>(component);
        var found = await search.SearchAsync("blue", SearchResultTypeFilter.All, CancellationToken.None);
        Assert.Contains(found.Tracks, t => t.Name == "Blue in Green");
        // AddToQueue appends, so the last queue entry on Players[1] is a Blue Train track,
        // Moment's Notice.
        await search.PlayItemAsync(found.Albums.Single(a => a.Name == "Blue Train"), PlaybackAction.AddToQueue, CancellationToken.None);
        Assert.Equal("Moment's Notice", host.Device.Players[1].Queue[^1].Song);
    }

    [Fact]
    public async Task Playback_control_moves_through_the_queue()
    {
        await using var host = new HeosHost();
        var component = await host.ConnectAsync("localhost", "HEOS 1");
        await PlayAlbumAsync(component, "Kind of Blue", PlaybackAction.PlayNow);
        var playback = Cap<HeosPlaybackControlCapability>(component);
        var player = host.Device.Players[1];
        // PlayNow left the album at queue id 1, so NextTrack moves to 2; after Pause and Play,
        // PreviousTrack returns to 1 with the state back at "play".
        await playback.NextTrack();
        Assert.Equal(2, player.CurrentQid);
        await playback.Pause();
        Assert.Equal("pause", player.PlayState);
        await playback.Play();
        await playback.PreviousTrack();
        Assert.Equal((1, "play"), (player.CurrentQid, player.PlayState));
    }

    [Fact]
    public async Task Now_playing_follows_the_player()
    {
        await using var host = new HeosHost();
        var component = await host.ConnectAsync("localhost", "HEOS 1");
        await PlayAlbumAsync(component, "Blue Train", PlaybackAction.PlayNow);
        // After PlayNow, the now-playing answer names the track "Blue Train" by John Coltrane and
        // reports it as playing.
        var track = await Cap<HeosNowPlayingUpdatesCapability>(component).GetWhatsNowPlaying();
        Assert.Equal(("Blue Train", "John Coltrane", true), (track!.TrackName, track.Artists, track.IsPlaying));
    }

    [Fact]
    public async Task Presets_are_the_heos_favourites()
    {
        await using var host = new HeosHost();
        // First is used instead of Cap, so this test does not fail if several preset capabilities
        // are present.
        var presets = (await host.ConnectAsync("localhost", "HEOS 1")).Capabilities.OfType<HeosPresetCapability>().First();
        Assert.Equal(["Radio Paradise", "Jazz24"], (await presets.GetPresets()).Select(p => p.Name));
        // Presets are numbered from 1: preset 2 is Jazz24, the second favourite, while preset 3 is
        // past the two favourites and fails with a result rather than an exception.
        Assert.True((await presets.StartPreset(2)).IsSuccess);
        Assert.Equal("Jazz24", host.Device.Players[1].Stream?.Name);
        Assert.False((await presets.StartPreset(3)).IsSuccess);
    }

    [Fact]
    public async Task Queue_lists_moves_removes_and_clears()
    {
        await using var host = new HeosHost();
        var component = await host.ConnectAsync("localhost", "HEOS 1");
        await PlayAlbumAsync(component, "Kind of Blue", PlaybackAction.AddToQueue);
        var queue = Cap<HeosQueueCapability>(component);
        var full = await queue.GetFullQueueStateAsync();
        Assert.Equal(["So What", "Freddie Freeloader", "Blue in Green"], full!.Tracks.Select(t => t.Title));
        // Positions count from 1: moving 3 to 1 gives Blue in Green, So What, Freddie Freeloader,
        // and removing "2" then drops the entry now second, So What.
        await queue.MoveTrackAsync(3, 1);
        await queue.RemoveTrackAsync("2");
        Assert.Equal(["Blue in Green", "Freddie Freeloader"], host.Device.Players[1].Queue.Select(t => t.Song));
        await queue.ClearQueueAsync();
        // Clearing leaves a non-null queue state with no tracks.
        Assert.Empty((await queue.GetFullQueueStateAsync())!.Tracks);
    }

    [Fact]
    public async Task Queue_is_saved_as_a_playlist()
    {
        await using var host = new HeosHost();
        var component = await host.ConnectAsync("localhost", "HEOS 1");
        await PlayAlbumAsync(component, "Blue Train", PlaybackAction.AddToQueue);
        // The queued album is saved on the device as one playlist under the given name.
        await Cap<HeosQueueCapability>(component).SaveQueueAsPlaylistAsync("Evening");
        Assert.Equal("Evening", host.Device.SavedPlaylists.Single().Name);
    }

    [Fact]
    public async Task Grouping_links_and_unlinks_two_players()
    {
        await using var host = new HeosHost();
        var livingRoom = await host.ConnectAsync();
        var kitchen = await host.ConnectAsync("localhost", "HEOS 1");
        var link = Cap<HeosDeviceLinkCapability>(livingRoom);
        // Linking by the other component's Id puts player ids 1 and 2 in one group on the device.
        Assert.True((await link.LinkToAsync(kitchen.Id)).IsSuccess);
        Assert.Equal([1L, 2L], host.Device.Groups.Single());
        // The grouping is visible from the other component too, which reports itself grouped.
        Assert.True(await Cap<HeosDeviceLinkCapability>(kitchen).GetIsGroupedAsync());
        Assert.True((await link.UnlinkFromAsync(kitchen.Id)).IsSuccess);
        Assert.Empty(host.Device.Groups);
    }

    [Fact]
    public async Task Sound_controls_are_read_and_set_over_upnp()
    {
        await using var host = new HeosHost();
        var sound = Cap<HeosSoundControlCapability>(await host.ConnectAsync());
        // Control ids are lower-case with hyphens while the device keeps UPnP names such as
        // "Bass", and it stores the set value as the string "3".
        Assert.Equal(["bass", "treble", "vertical-placement"], (await sound.GetSoundControls()).Select(c => c.Id));
        await sound.SetSoundControlValue("bass", 3);
        Assert.Equal("3", host.Device.UpnpService.Values["Bass"]);
    }

    [Fact]
    public async Task Device_settings_rename_the_player_and_set_the_receiver()
    {
        await using var host = new HeosHost();
        var settings = Cap<HeosDeviceSettingsCapability>(await host.ConnectAsync());
        var groups = await settings.GetSettings();
        // The "general" group is read as id/value pairs, edited and sent back whole; the
        // "receiver" group is sent with only its dimmer entry.
        var general = groups.Single(g => g.Id == "general").Settings.ToDictionary(s => s.Id, s => s.Value);
        Assert.Equal("Living Room", general["name"]);
        general["name"] = "Den";
        await settings.ApplySettings("general", general);
        Assert.Equal("Den", host.Device.Players[0].Name);
        await settings.ApplySettings("receiver", new Dictionary<string, string> { ["dimmer"] = "DAR" });
        Assert.Equal("DAR", host.Device.Receiver.Dimmer);
    }

    [Fact]
    public async Task Account_page_signs_in_and_out_through_the_players()
    {
        await using var host = new HeosHost();
        await host.ConnectAsync();
        IHeosAccountSettings account = host.Support;
        // A refused sign-in throws InvalidOperationException with a "Sign-in failed" message and
        // leaves AccountName empty.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => account.SignInAsync("listener@example.com", "wrong", CancellationToken.None));
        Assert.StartsWith("Sign-in failed", refused.Message);
        Assert.Equal("", account.AccountName);
        await account.SignInAsync("listener@example.com", "heos-password", CancellationToken.None);
        // Sign-in sets both AccountName and the device's account to the user name; sign-out
        // empties the name and clears the device's account to null.
        Assert.Equal(("listener@example.com", "listener@example.com"), (account.AccountName, host.Device.SignedInAccount));
        await account.SignOutAsync(CancellationToken.None);
        Assert.Equal(("", null), (account.AccountName, host.Device.SignedInAccount));
    }

    [Fact]
    public async Task A_dropped_connection_marks_the_device_not_connected()
    {
        await using var host = new HeosHost();
        var component = await host.ConnectAsync("localhost", "HEOS 1");
        // Disposing the device drops the connection; the status change arrives asynchronously, so
        // it is polled with Until.
        await host.Device.DisposeAsync();
        await HeosHost.Until(() => component.Status == AudioComponentStatus.NotConnected);
    }

    [Fact]
    public void Player_is_matched_by_address_before_model_and_name()
    {
        HeosClient.Models.HeosPlayer Player(long id, string name, string model, string ip) =>
            new() { PlayerId = id, Name = name, Model = model, IpAddress = ip };
        var players = new[] { Player(1, "Den", "HEOS 1", "10.0.0.5"), Player(2, "Kitchen", "HEOS 5", "10.0.0.6") };
        Assert.Equal(1, HeosPlayerResolver.FindMatch(players, "10.0.0.5", "HEOS 5")!.PlayerId);
        Assert.Equal(2, HeosPlayerResolver.FindMatch(players, "10.0.0.9", "HEOS 5 (2nd gen)")!.PlayerId);
        Assert.Null(HeosPlayerResolver.FindMatch(players, "10.0.0.9", "HEOS 7"));
    }

    [Fact]
    public void Heos_entitlement_is_granted_only_to_the_trial_tier()
    {
        var plugin = new ValsaNia.HeosPlugin.Infrastructure.Plugin.HeosPlugin();
        // Every LicenseTypes value is tried: Essentials must add a HeosEntitlement with Value
        // true, and for every other type no added HeosEntitlement may be true.
        foreach (var type in Enum.GetValues<LicenseTypes>())
        {
            var entitlements = new List<Entitlement>();
            plugin.CompoundEntitlements(type, entitlements);
            Assert.Equal(type == LicenseTypes.Essentials, entitlements.OfType<HeosEntitlement>().Any(e => e.Value));
        }
    }
}
