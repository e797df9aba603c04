/*
 * Runs the receiver plug-in against local Receiver servers, one per device a test needs, each on a
 * free port of 127.0.0.1. IdentifyAndSaveAsync starts a server, loads the plug-in into the host
 * once, identifies the device through the manual discovery service and saves it as a favorite.
 * ConnectAsync then creates a component from that registration and connects it. Tests use the
 * component's capabilities, and several confirm the result by reading zone status through a
 * separate client. DisposeAsync disposes the host and every server after each test.
 */
using MusicCastReceiver;
using Xunit;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

namespace ValsaNia.MusicCastPlugin.Tests;

/// <summary>The MusicCast plug-in's jobs, each against the receiver stand-in on 127.0.0.1.</summary>
public sealed class MusicCastPluginTests : IAsyncLifetime
{
    /// <summary>
    /// Fresh for each test, since xUnit builds a new class instance per test; it holds the
    /// registrations, components and log lines the assertions read.
    /// </summary>
    private readonly TestHost _host = new();
    /// <summary>
    /// Servers in start order, so in the two-device tests _receivers[0] backs the first device
    /// connected, the leader.
    /// </summary>
    private readonly List<Receiver> _receivers = [];
    /// <summary>
    /// Loaded on first use by IdentifyAndSaveAsync and shared by every device in one test.
    /// </summary>
    private IProvideAudioComponents? _feature;

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync()
    {
        _host.Dispose();
        _receivers.ForEach(r => r.Dispose());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the registration the host holds for the saved id; Single throws unless saving the
    /// favorite produced exactly one.
    /// </summary>
    private async Task<AudioComponentRegistration> IdentifyAndSaveAsync(bool sendEvents = true)
    {
        var port = TestHost.FreePort();
        // sendEvents sets the server's SendEvents switch; only the polling test turns it off.
        var receiver = new Receiver(port) { SendEvents = sendEvents };
        receiver.Start();
        _receivers.Add(receiver);
        _feature ??= await _host.LoadPluginAsync();
        var discovery = (IManualAudioComponentDiscoveryService)((IProvideDiscoveryServices)_feature).GetAllAudioComponentDiscoveryServices().Single();
        var found = (await discovery.FindByAddressAsync($"127.0.0.1:{port}", CancellationToken.None))!;
        await _host.AddFavoriteDevice(new FavoriteDevice(found.Id, _feature.ProviderId, found.DisplayName, found.ComponentTypes,
            found.BrandName, found.ModelName, "", found.MacAddress!, found.HostName, 1));
        return _host.Registrations.Single(r => r.Id == found.Id);
    }

    private async Task<IAudioComponent> ConnectAsync(bool sendEvents = true)
    {
        var registration = await IdentifyAndSaveAsync(sendEvents);
        // The component is added to the host's components before it connects; the link tests find
        // peers by id in that list.
        var component = _feature!.CreateFrom(registration)!;
        _host.Components.Add(component);
        await component.StartConnecting(CancellationToken.None);
        return component;
    }

    /// <summary>
    /// Assumes the capability is present; a missing one yields null and fails at first use.
    /// </summary>
    private T Capability<T>(IAudioComponent component) where T : class, ICapability => _host.GetCapability<T>(component)!;

    /// <summary>
    /// A separate client on the component's host name that reads device state without going through
    /// the plug-in; callers dispose it.
    /// </summary>
    private static MusicCast Device(IAudioComponent component) => new(((INetworkedAudioComponent)component).Hostname!);

    [Fact]
    public async Task IdentifiesDeviceByAddressAndSavesIt()
    {
        var registration = await IdentifyAndSaveAsync();

        // The desktop's start requires this feature by name.
        Assert.Equal("ValsaNia.MusicCastPlugin.Features.MusicCastSupport.MusicCastSupport", _feature!.GetType().FullName);
        Assert.Equal(("Yamaha", "RX-A2A", "Living Room"), (registration.BrandName, registration.ModelName, registration.DisplayName));
        // Uppercase hex octets separated by colons, with the first three fixed.
        Assert.Matches("^AC:44:F2(:[0-9A-F]{2}){3}$", registration.MacAddress);
        var component = _feature!.CreateFrom(registration)!;
        _host.Components.Add(component);
        await component.StartConnecting(CancellationToken.None);
        Assert.Equal(AudioComponentStatus.Connected, component.Status);
    }

    [Fact]
    public async Task PowersOn()
    {
        var component = await ConnectAsync();
        var power = Capability<IPowerControlCapability>(component);

        Assert.True((await power.PowerOn()).IsSuccess);
        Assert.Equal(PowerState.On, await power.GetPowerState());
    }

    [Fact]
    public async Task AdjustsVolumeAndMutes()
    {
        var component = await ConnectAsync();
        var volume = Capability<IVolumeControlCapability>(component);

        // The expected value maps raw level 60 over 161 steps onto 80 dB starting at -80: -80 +
        // 4800/161 ≈ -50.19, checked to 3 decimals. A 5 dB raise is 5 × 161 / 80 ≈ 10 steps, which
        // matches the raw 70 asserted below.
        Assert.Equal(-80 + 60 * 80.0 / 161, (await volume.GetVolume())!.Decibel, 3);
        await volume.AdjustVolumeDb(5, null);
        await volume.ToggleMute();
        using var device = Device(component);
        var status = await device.GetZoneStatusAsync();
        // A single toggle leaves Mute true.
        Assert.Equal((70, true), (status!.Volume, status.Mute));
    }

    [Fact]
    public async Task SelectsInput()
    {
        var component = await ConnectAsync();
        var inputs = Capability<IInputSelectionCapability>(component);

        Assert.Contains(await inputs.GetInputSources(), s => s.Id == "hdmi1" && s.Transport == AudioSourceTransport.Hdmi);
        Assert.True((await inputs.SetActiveInputSourceById("hdmi1")).IsSuccess);
        Assert.Equal("hdmi1", await inputs.GetActiveInputSourceId());
    }

    [Fact]
    public async Task ControlsPlaybackAndPublishesNowPlayingFromEvents()
    {
        var component = await ConnectAsync();
        var playback = Capability<IPlaybackControlCapability>(component);

        await playback.Play();
        // Blocks until the host sees a NowPlayingChangedNotification that matches the pattern.
        await _host.WaitFor<NowPlayingChangedNotification>(n => n.CurrentTrackInfo is { TrackName: "So What", IsPlaying: true });
        await playback.NextTrack();
        await _host.WaitFor<NowPlayingChangedNotification>(n => n.CurrentTrackInfo.TrackName == "Take Five");
    }

    [Fact]
    public async Task PollsNowPlayingWhileEventsAreSilent()
    {
        var component = await ConnectAsync(sendEvents: false);
        // Builds its own now-playing capability, which polls every 50 ms once events have been
        // silent for 200 ms; with the server's events off, the track update is expected to come
        // from polling.
        var nowPlaying = new MusicCastNowPlayingUpdatesCapability((MusicCastAudioComponent)component, _host,
            pollInterval: TimeSpan.FromMilliseconds(50), eventSilenceThreshold: TimeSpan.FromMilliseconds(200));
        nowPlaying.Connect();

        await Capability<IPlaybackControlCapability>(component).Play();
        await _host.WaitFor<NowPlayingChangedNotification>(n => n.CurrentTrackInfo.TrackName == "So What");
        // Stops this capability's polling before the host is disposed.
        nowPlaying.Disconnect();
    }

    [Fact]
    public async Task ListsAndRecallsPresets()
    {
        var component = await ConnectAsync();
        var presets = Capability<IPresetCapability>(component);

        // Only presets 1 and 3 are listed. Recalling 3 changes now playing to its name, and the
        // unlisted 2 is refused with a reason.
        Assert.Equal([1, 3], (await presets.GetPresets()).Select(p => p.Number));
        Assert.True((await presets.StartPreset(3)).IsSuccess);
        Assert.Equal("Morning Mix", (await Capability<INowPlayingUpdatesCapability>(component).GetWhatsNowPlaying())!.TrackName);
        Assert.Equal("The device rejected preset 2.", (await presets.StartPreset(2)).FailureReason);
    }

    [Fact]
    public async Task LinksAndUnlinksTwoDevices()
    {
        var leader = await ConnectAsync();
        var member = await ConnectAsync();
        var link = Capability<IDeviceLinkCapability>(leader);

        Assert.True((await link.LinkToAsync(member.Id)).IsSuccess);
        // After linking, the leader lists itself first as Leader, then the member.
        Assert.Equal([new(leader.Id, DeviceLinkRole.Leader), new DeviceLinkMember(member.Id, DeviceLinkRole.Member)],
            (await link.GetLinkStateAsync()).Members);
        Assert.True(await Capability<IDeviceGroupStatusCapability>(member).GetIsGroupedAsync());
        Assert.True((await link.UnlinkFromAsync(member.Id)).IsSuccess);
        Assert.False(await Capability<IDeviceGroupStatusCapability>(member).GetIsGroupedAsync());
        // After unlinking, exactly one entry remains.
        Assert.Single((await link.GetLinkStateAsync()).Members);
    }

    [Fact]
    public async Task ReportsAnUnlinkThatTheLeaderCannotCarryOut()
    {
        var leader = await ConnectAsync();
        var member = await ConnectAsync();
        var link = Capability<IDeviceLinkCapability>(leader);

        // A leader in no group has nothing to leave; an unreachable one fails.
        Assert.True((await link.UnlinkFromAsync(member.Id)).IsSuccess);
        // Stops the leader's server, so the second unlink cannot reach it.
        _receivers[0].Dispose();
        Assert.False((await link.UnlinkFromAsync(member.Id)).IsSuccess);
    }

    [Fact]
    public async Task ChangesSoundControls()
    {
        var component = await ConnectAsync();
        // Waits until the plug-in has published sound controls for this component before reading
        // them.
        await _host.WaitFor<SoundControlsChangedNotification>(n => n.AudioComponent == component);
        var sound = Capability<ISoundControlCapability>(component);

        Assert.Equal(["bass", "treble", "enhancer", "sound_program"], (await sound.GetSoundControls()).Select(c => c.Id));
        await sound.SetSoundControlValue("bass", 4);
        await sound.SetSoundControlChoice("sound_program", "sci-fi");
        using var device = Device(component);
        var status = await device.GetZoneStatusAsync();
        // Read back from the device: bass 4 and sound program "sci-fi".
        Assert.Equal((4, "sci-fi"), (status!.ToneControl!.Bass, status.SoundProgram));
    }

    [Fact]
    public async Task ReadsAndAppliesDeviceSettings()
    {
        var component = await ConnectAsync();
        var settings = Capability<IDeviceSettingsCapability>(component);

        Assert.Equal(["general", "speakers", "identity", "network", "information"], (await settings.GetSettings()).Select(g => g.Id));
        // The name is sent with surrounding spaces; applying it needs no reconnect, and it reads
        // back trimmed as "Den".
        Assert.False((await settings.ApplySettings("identity", new Dictionary<string, string> { ["network_name"] = " Den " })).ReconnectRequired);
        var identity = (await settings.GetSettings()).Single(g => g.Id == "identity");
        Assert.Equal("Den", identity.Settings.Single().Value);
    }

    [Fact]
    public async Task ReportsTheResponseCodeOfABadRequest()
    {
        var component = await ConnectAsync();

        // An input the device refuses. The failure reason is generic, while the log line carries
        // the device's response code and the path of the call.
        var result = await Capability<IInputSelectionCapability>(component).SetActiveInputSourceById("phono");

        Assert.Equal("The device rejected the requested input source.", result.FailureReason);
        Assert.Contains(_host.Lines, line => line.Contains("response_code 4 for 'main/setInput'"));
    }

    [Fact]
    public async Task RejectsAnAddressWithAPath()
    {
        // No server is started: an address with a path is rejected with ArgumentException.
        var feature = await _host.LoadPluginAsync();
        var discovery = (IManualAudioComponentDiscoveryService)((IProvideDiscoveryServices)feature).GetAllAudioComponentDiscoveryServices().Single();

        await Assert.ThrowsAsync<ArgumentException>(() => discovery.FindByAddressAsync("127.0.0.1/setup", CancellationToken.None));
    }

    [Fact]
    public async Task ReportsAFailedConnectionAndStaysNotConnected()
    {
        var registration = await IdentifyAndSaveAsync();
        // Points the saved registration at a free port where nothing listens, so connecting fails;
        // the component stays NotConnected and an error line is logged.
        registration.HostName = $"127.0.0.1:{TestHost.FreePort()}";
        var component = _feature!.CreateFrom(registration)!;

        await component.StartConnecting(CancellationToken.None);

        Assert.Equal(AudioComponentStatus.NotConnected, component.Status);
        Assert.Contains(_host.Lines, line => line.StartsWith("Error: Failed to connect to MusicCast device"));
    }

    [Fact]
    public async Task StopsAVolumeIncreaseAtTheMaximum()
    {
        var component = await ConnectAsync();
        var volume = Capability<IVolumeControlCapability>(component);
        await volume.GetVolume();

        // A 20 dB raise is capped at -45 dB: (-45 + 80) × 161 / 80 ≈ 70.4, so the device ends at
        // raw 70 instead of going higher.
        await volume.AdjustVolumeDb(20, maximumVolumeDb: -45);

        using var device = Device(component);
        Assert.Equal(70, (await device.GetZoneStatusAsync())!.Volume);
    }

    [Fact]
    public async Task DoesNotLinkToAPeerThatIsNotConnected()
    {
        var leader = await ConnectAsync();
        // The peer is identified, saved and added to the host's components, but never connected.
        var peer = _feature!.CreateFrom(await IdentifyAndSaveAsync())!;
        _host.Components.Add(peer);

        var result = await Capability<IDeviceLinkCapability>(leader).LinkToAsync(peer.Id);

        Assert.Equal("The peer device is not connected.", result.FailureReason);
    }
}
