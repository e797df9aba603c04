/*
 * Runs the core feature services end to end inside a TestHost. Each test builds a fresh host,
 * makes fake devices known through a TestEcosystem or a capability provider, and drives one
 * service: commands, presets, player switching, plugin loading, version expiry, connection
 * recovery, volume merging or favourites. Each test then asserts on what reached the devices or
 * what the service reports. Several tests call RestoreAsync and then StartTrialAsync, in that
 * order, before they touch favourites, controllers or volume. The helpers at the end build preset
 * steps and plugin folders, and three small types stand in for a plugin, a recovery presentation
 * and a volume capability that can be held open.
 */
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.ApplicationFeatures.Services;
using ValsaNia.Core;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.ConnectionManagement.Services;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.Presets.StandardPresetActions;
using Xunit;

namespace ValsaNia.Features.Tests;

public class CoreTests
{
    [Fact]
    public async Task ACommandRunsThroughTheCommandServiceToTheDevicesCapability()
    {
        // Each test owns its host, and the using disposes it when the test ends.
        using var host = new TestHost();
        var ecosystem = new TestEcosystem();
        ecosystem.Add("amp", AudioComponentType.Amplifier);
        // The ecosystem is registered with the capabilities resolver so the resolver can answer
        // for "amp".
        host.Get<IAudioComponentCapabilitiesResolver>().Register(ecosystem);
        var amp = ecosystem.Devices["amp"];
        // The device is connected before any command is sent, so both set-value commands run
        // against a connected amp.
        await amp.StartConnecting(CancellationToken.None);
        var factory = host.Get<ISoundControlCommandFactory>();
        var commands = host.Get<ICommandService>();

        Assert.True(await commands.ExecuteCommand(factory.CreateSetValueCommand(amp, AudioComponentType.Amplifier, "bass", 4)));
        // Off the control's step: the handler refuses and nothing is written.
        Assert.False(await commands.ExecuteCommand(factory.CreateSetValueCommand(amp, AudioComponentType.Amplifier, "bass", 4.5)));
        // The log holds exactly one entry, so the 4.5 command left no trace on the device.
        Assert.Equal(["Set bass 4"], amp.Calls);
        // A name that matches no command yields false rather than an exception.
        Assert.False(await commands.ExecuteCommand("no-such-command"));
    }

    [Fact]
    public async Task APresetRunsItsActionsThroughTheSharedPresetsService()
    {
        using var host = new TestHost();
        var ecosystem = new TestEcosystem();
        host.Get<IAudioComponentCapabilitiesResolver>().Register(ecosystem);
        var registry = host.Get<IAudioComponentRegistry>();
        // Both players are registered and known to the resolver, and the preset reaches them by
        // the ids "leader" and "member".
        registry.Register(ecosystem.Add("leader", AudioComponentType.MusicPlayer));
        registry.Register(ecosystem.Add("member", AudioComponentType.MusicPlayer));
        var resolver = host.Get<IAudioComponentCapabilitiesResolver>();
        // The actions are built by hand, so the service sees exactly these four, matched against
        // the type string given in each step.
        IPresetAction[] actions = [new DelayPresetAction(), new PausePlaybackPresetAction(resolver),
            new GroupDevicesPresetAction(resolver), new UngroupDevicesPresetAction(resolver)];
        // ActivatorUtilities takes the given factory for the parameter it fits and resolves every
        // other constructor parameter from the host's container.
        var presets = ActivatorUtilities.CreateInstance<SharedPresetsService>(host.Services, (Func<IEnumerable<IPresetAction>>)(() => actions));

        // Steps are numbered 1 to 5, and the fifth names the leader as its own peer.
        var result = await presets.ExecutePreset(new Preset("p", "Evening",
        [
            Step("GroupDevicesPresetAction", 1, ("AudioComponentId", "leader"), ("PeerComponentId", "member")),
            Step("DelayPresetAction", 2, ("DurationSeconds", "1")),
            Step("PausePlaybackPresetAction", 3, ("AudioComponentId", "leader")),
            Step("UngroupDevicesPresetAction", 4, ("AudioComponentId", "leader"), ("PeerComponentId", "member")),
            Step("GroupDevicesPresetAction", 5, ("AudioComponentId", "leader"), ("PeerComponentId", "leader")),
        ]));

        // Only the leader's log is checked, because linking, pausing and unlinking all go through
        // it; the faulty fifth step adds nothing.
        Assert.Equal(["Link member", "Pause", "Unlink member"], ecosystem.Devices["leader"].Calls);
        // Naming one device twice fails that action only.
        Assert.Equal("Choose two different devices for grouping.", Assert.Single(result.Errors).Message);
        // Every device the preset acquired is released again.
        Assert.Empty(host.Get<IAudioComponentManager>().ActiveComponents!);
        // The member was only ever acquired by the preset, so its disposal shows that the release
        // reached it too.
        Assert.True(ecosystem.Devices["member"].Disposed);
    }

    [Fact]
    public async Task SwitchingPlayersMovesPlaybackAsTheSettingsAsk()
    {
        using var host = new TestHost();
        var licences = host.Get<ILicenseManagementService>();
        // RestoreAsync comes first, then the trial starts, before any player is registered.
        await licences.RestoreAsync();
        await licences.StartTrialAsync();
        var ecosystem = new TestEcosystem();
        host.Get<IAudioComponentCapabilitiesResolver>().Register(ecosystem);
        foreach (var id in new[] { "kitchen", "lounge" })
        {
            // Online services are outside the trial's one-device limit.
            var registration = ecosystem.Add(id, AudioComponentType.MusicPlayer);
            registration.IsOnlineMusicService = true;
            host.Get<IAudioComponentRegistry>().Register(registration);
        }
        // Settings are stored as strings, and with both set to "True" the test expects a Pause on
        // the old player and a Play on the new one.
        host.Settings.SetValue("StopPlaybackOnPreviousPlayer", "True");
        host.Settings.SetValue("ResumePlaybackOnNewPlayer", "True");
        // The controller is a keyed service, keyed by component type.
        var players = host.Services.GetRequiredKeyedService<IAudioComponentController>(AudioComponentType.MusicPlayer);

        await players.AttachToComponent("kitchen");
        // The first attach has no previous player, so nothing is sent to kitchen; its log ends up
        // holding only the Pause from the switch.
        Assert.Equal(AudioComponentControlState.Connected, players.State);
        await players.AttachToComponent("lounge");

        Assert.Equal(["Pause"], ecosystem.Devices["kitchen"].Calls);
        Assert.Equal(["Play"], ecosystem.Devices["lounge"].Calls);
        Assert.Same(ecosystem.Devices["lounge"], players.ActiveComponent);
        // Once playback has moved, the previous player has been disposed.
        Assert.True(ecosystem.Devices["kitchen"].Disposed);
    }

    [Fact]
    public async Task PluginsLoadFromFoldersWhoseManifestAllowsThem()
    {
        // Each run gets its own temporary root, which the finally block removes even when an
        // assert fails.
        var root = Directory.CreateTempSubdirectory("vn-plugins-").FullName;
        try
        {
            // There are three folders: one allowed, one disabled in its manifest and one for
            // another platform.
            Plugin(root, "Good", """{"name":"Good","supportedPlatforms":["Mac"]}""");
            Plugin(root, "Off", """{"name":"Off","enabled":false,"supportedPlatforms":["Mac"]}""");
            Plugin(root, "WindowsOnly", """{"name":"WindowsOnly","supportedPlatforms":["Windows"]}""");
            using var host = new TestHost(services =>
            {
                // The platform is set to Mac, and that setting is what rules out the WindowsOnly
                // folder.
                services.AddSingleton(new PluginLoadOptions(root) { Platform = ApplicationPlatform.Mac });
                services.AddSingleton<IPluginAssemblyLoader, DefaultPluginAssemblyLoader>();
                services.AddSingleton<IPluginManager, PluginManager>();
            });
            var messages = new List<string>();
            // The counter is static, so it is reset here to count only this test's
            // initialisations.
            TestPlugin.Initialized = 0;

            await host.Get<IPluginManager>().LoadPlugins(message => { messages.Add(message); return Task.CompletedTask; });

            // One progress message and one initialisation show that the disabled and Windows-only
            // folders were both skipped.
            Assert.Equal(["Loading plugin Good..."], messages);
            Assert.Equal(1, TestPlugin.Initialized);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void PrereleaseBuildsExpireAfterThreeMonthsAndStableBuildsAfterTwelve()
    {
        // The clock stands four months after the build date given to both versions, so the
        // prerelease (limit three months) has expired and the stable build (limit twelve) has not.
        var clock = new TestClock { Now = new DateTimeOffset(2026, 8, 1, 0, 0, 0, TimeSpan.Zero) };
        Assert.Equal(VersionExpirationResult.Expired,
            new VersionExpirationChecker(new VersionExpirationService("1.4.0-beta.2", "2026-04-01"), clock).Check());
        Assert.Equal(VersionExpirationResult.NotExpired,
            new VersionExpirationChecker(new VersionExpirationService("1.4.0", "2026-04-01"), clock).Check());
    }

    [Fact]
    public async Task OnlyANetworkLossMakesTheConnectionManagerRetry()
    {
        using var host = new TestHost(services =>
        {
            // Connection management is added together with a presentation that shows nothing, so
            // recovery can run without any UI.
            services.AddConnectionManagement();
            services.AddSingleton<IConnectionRecoveryPresentation, SilentRecoveryPresentation>();
        });
        var licences = host.Get<ILicenseManagementService>();
        await licences.RestoreAsync();
        await licences.StartTrialAsync();
        // The two disconnect notifications below concern this favourite's id, "amp".
        await host.Get<IFavoriteDevicesService>().AddFavoriteDevice(new FavoriteDevice("amp", "test", "Amp",
            [AudioComponentType.Amplifier], "Test", "Device", "", "00:11:22:33:44:55", "127.0.0.1", 1));
        var connections = host.Get<ConnectionManager>();

        // Switched off on purpose, so no error comes with the disconnect and no retry starts.
        await connections.HandleNotification(new AudioComponentControllerStateChangedNotification("amp",
            AudioComponentControlState.Connected, AudioComponentControlState.Disconnected, null));
        // NotEqual only requires that no retry started; GetState may even return null here.
        Assert.NotEqual(ConnectionRecoveryPhase.Reconnecting, connections.GetState("amp")?.Phase);
        // The same transition, now carrying a SocketException, counts as a network loss and starts
        // reconnecting.
        await connections.HandleNotification(new AudioComponentControllerStateChangedNotification("amp",
            AudioComponentControlState.Connected, AudioComponentControlState.Disconnected, new SocketException()));
        Assert.Equal(ConnectionRecoveryPhase.Reconnecting, connections.GetState("amp")?.Phase);
    }

    [Fact]
    public async Task UpwardStepsMergedWhileTheAmplifierIsBusyAreSentAsOneSafeStep()
    {
        using var host = new TestHost();
        var licences = host.Get<ILicenseManagementService>();
        await licences.RestoreAsync();
        await licences.StartTrialAsync();
        var ecosystem = new TestEcosystem();
        ecosystem.Add("amp", AudioComponentType.Amplifier);
        var amp = ecosystem.Devices["amp"];
        await amp.StartConnecting(CancellationToken.None);
        // Only HeldVolume is registered with the resolver in this test, so volume requests for
        // "amp" reach it.
        var volume = new HeldVolume("amp");
        host.Get<IAudioComponentCapabilitiesResolver>().Register(volume);
        await host.Get<IFavoriteDevicesService>().AddFavoriteDevice(new FavoriteDevice("amp", "test", "Amp",
            [AudioComponentType.Amplifier], "Test", "Device", "", "90:56:82:00:00:01", "127.0.0.1", 2));
        var coordinator = host.Get<IVolumeAdjustmentCoordinator>();

        // The first step holds the amplifier; the next two wait and are merged into one.
        var steps = new[] { coordinator.AdjustVolumeDb(amp, 2), coordinator.AdjustVolumeDb(amp, 2), coordinator.AdjustVolumeDb(amp, 2) };
        // Releasing lets the first step finish, after which the two waiting requests go out
        // merged.
        volume.Release.SetResult();
        await Task.WhenAll(steps);

        // Exactly two steps are recorded: the first +2 dB, then the two merged +2 dB requests
        // arriving as one step of 2 dB rather than 4.
        Assert.Equal([2.0, 2.0], volume.Steps);
    }

    [Fact]
    public async Task AFavouriteSavedWithNoComponentTypesReadsBack()
    {
        using var host = new TestHost();
        var licences = host.Get<ILicenseManagementService>();
        await licences.RestoreAsync();
        await licences.StartTrialAsync();
        var favorites = host.Get<IFavoriteDevicesService>();
        // An empty list of component types is saved and must read back as empty; Assert.Empty
        // would throw on null.
        await favorites.AddFavoriteDevice(new FavoriteDevice("amp", "test", "Amp",
            [], "Test", "Device", "", "00:11:22:33:44:55", "127.0.0.1", 1));

        Assert.Empty(Assert.Single(favorites.GetFavoriteDevices()).ComponentTypes);
    }

    /// <summary>
    /// Builds a step whose id joins the type and order with a dash, so Step("DelayPresetAction", 2)
    /// gets "DelayPresetAction-2"; a repeated key keeps its last value.
    /// </summary>
    private static PresetActionSettings Step(string type, int order, params (string Key, string Value)[] parameters)
    {
        var step = new PresetActionSettings($"{type}-{order}", type, order);
        foreach (var (key, value) in parameters) step.Parameters[key] = value;
        return step;
    }

    /// <summary>A plugin folder holding its manifest and this test assembly as ValsaNia.&lt;Dir&gt;.dll.</summary>
    private static void Plugin(string root, string name, string manifest)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        File.WriteAllText(Path.Combine(dir, "plugin.manifest.json"), manifest);
        File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(dir, $"ValsaNia.{name}.dll"));
    }
}

/// <summary>
/// A plugin whose only work is counting InitializeAsync calls.
/// </summary>
public sealed class TestPlugin : IPlugin
{
    /// <summary>
    /// Shared by every instance and read by the plugin-loading test; InitializeAsync raises it with
    /// Interlocked.
    /// </summary>
    public static int Initialized;
    public void ConfigureServices(IServiceCollection services) { }
    public void CompoundEntitlements(LicenseTypes licenseType, List<ValsaNia.Contracts.Features.Entitlement.Entitlement> entitlements) { }
    public Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager) => Task.CompletedTask;
    public Task InitializeAsync(IServiceProvider pluginServiceProvider)
    {
        // The plugin's own provider hands on the application's forwarded services.
        pluginServiceProvider.GetRequiredService<ICommandService>();
        Interlocked.Increment(ref Initialized);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A recovery presentation that shows nothing, so connection recovery can run with no UI.
/// </summary>
internal sealed class SilentRecoveryPresentation : IConnectionRecoveryPresentation
{
    public void ShowRecovery(IAudioComponent component, ConnectionRecoveryState state) { }
    public void ClearRecovery(string componentId) { }
    public Task ShowAddressChangesAsync(IReadOnlyCollection<DeviceIpAddressChange> changes) => Task.CompletedTask;
}

/// <summary>An amplifier volume that records each step and holds it until released.</summary>
internal sealed class HeldVolume(string id) : IVolumeControlCapability, IProvideAudioComponentCapabilities
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the waiting steps from resuming inline on the thread
    /// that calls SetResult.
    /// </summary>
    public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Writes take a lock because steps can arrive from more than one thread.
    /// </summary>
    public List<double> Steps { get; } = [];
    public string AudioComponentId => id;
    public AudioComponentType ComponentType => AudioComponentType.Amplifier;
    public double MinDecibel => -80;
    public double MaxDecibel => 0;
    /// <summary>
    /// The minimum step is a fixed 0.5 dB, and the volume always reads -40 dB, unmuted.
    /// </summary>
    public Task<double> GetMinimumVolumeStepDb() => Task.FromResult(0.5);
    public Task<Volume> GetVolume() => Task.FromResult(new Volume(-40, false));
    /// <summary>
    /// Each call records its delta before it waits, so Steps shows what was sent even while held;
    /// every call returns -40 once released.
    /// </summary>
    public async Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb)
    {
        lock (Steps) Steps.Add(deltaDb);
        await Release.Task;
        return -40;
    }
    public Task ToggleMute() => Task.CompletedTask;
    /// <summary>
    /// Answers only for its own id; any other component gets null.
    /// </summary>
    public ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent) => audioComponent.Id == id ? [this] : null;
}
