/*
 * Sets up a headless Avalonia app and a dependency-injection host that loads plug-ins for tests.
 * StartAsync fills a root provider with logging, core device and command services, the view
 * registry, and each contract the host object implements. LoadAsync then gives each plug-in its
 * own provider, where every Forwarded contract resolves from that root provider. The host also
 * serves as the feature manager, so features a plug-in onboards are collected in its list. With
 * withPlayer set, it also loads a player plug-in, starts a PlayerServer on a free loopback port,
 * and identifies, registers and acquires that device as Player.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using BluOSPlayer;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Core;
using ValsaNia.Features.FeatureManagement.Services;

namespace ValsaNia.MediaBrowser.Tests;

/// <summary>
/// Minimal Avalonia application for the headless session; it only adds the Fluent theme, so
/// controls created in tests get their styles and templates.
/// </summary>
public sealed class TestApp : Application
{
    /// <summary>
    /// The headless platform still renders through Skia, because UseHeadlessDrawing is false.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize() => Styles.Add(new FluentTheme());
}

/// <summary>
/// The desktop's side of a plug-in load: ValsaNia.Features's core services plus the few host services the
/// program itself supplies, each plug-in loaded the way PluginManager.LoadPlugin does it (its own
/// provider with the host's singletons forwarded), and a BluOS stand-in player on 127.0.0.1.
/// </summary>
internal sealed class MediaBrowserHost : IDispatcherService, IGlobalExceptionHandler, IGeneralUserSettings, IUserSettings,
    IFavoriteDevicesService, IDeviceControlEntitlementService, IThemeService, IUsageTelemetry,
    IAudioComponentUtilitiesResolver<IImage>, IAudioComponentActionExecutor, IFeatureManager, IEntitlementService, IAsyncDisposable
{
    /// <summary>
    /// One headless session per process, started when the class is first used and shared by every
    /// host; Ui and UiAsync run work on its dispatcher.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
    /// <summary>
    /// Settings store keyed as path + "/" + name; see GetValue and SetValue below.
    /// </summary>
    private readonly Dictionary<string, string> _settings = [];
    /// <summary>
    /// Features onboarded through IFeatureManager, in onboarding order; StartAsync finds the player
    /// plug-in's discovery service here.
    /// </summary>
    private readonly List<IFeature> _features = [];
    /// <summary>
    /// Loaded by StartAsync and disposed by DisposeAsync.
    /// </summary>
    private readonly MediaBrowserPlugin.Avalonia.MediaBrowserPlugin _plugin = new();
    /// <summary>
    /// The server the player component connects to; set only when StartAsync runs with withPlayer.
    /// </summary>
    private PlayerServer? _player;

    /// <summary>
    /// Root provider with core and host services; every plug-in provider forwards the Forwarded
    /// contracts to it.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// The media-browser plug-in's own provider as returned by LoadAsync; Get&lt;T&gt; resolves
    /// from it.
    /// </summary>
    public IServiceProvider MediaBrowser { get; private set; } = null!;
    /// <summary>
    /// Registered in the root provider, so plug-ins add their views to this same instance and tests
    /// can watch its activation requests.
    /// </summary>
    public FeatureViewRegistry<Control> Views { get; } = new();
    public IAudioComponent Player { get; private set; } = null!;
    /// <summary>
    /// Port picked by StartAsync; it stays 0 when no player is started.
    /// </summary>
    public int PlayerPort { get; private set; }

    /// <summary>
    /// Dispatches to the session and blocks the calling thread until the dispatched task completes.
    /// </summary>
    public static void Ui(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// The lambda returns 0 so it has a result type; the returned task completes once action's task
    /// has completed on the dispatcher.
    /// </summary>
    public static Task UiAsync(Func<Task> action) => Session.Dispatch(async () => { await action(); return 0; }, CancellationToken.None);

    public static async Task<MediaBrowserHost> StartAsync(bool withPlayer = false)
    {
        var host = new MediaBrowserHost();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddCoreDevices();
        services.AddCoreCommands();
        // Registers the host object only for the Forwarded contracts it implements. The other
        // Forwarded contracts must come from the registrations above, or resolving them in a
        // plug-in provider throws, because forwarding uses GetRequiredService.
        foreach (var contract in Forwarded.Where(type => type.IsInstanceOfType(host)))
            services.AddSingleton(contract, host);
        services.AddSingleton<IFeatureViewRegistry<Control>>(host.Views);
        host.Services = services.BuildServiceProvider();
        // The root provider has to exist first, because LoadAsync's forwarding factories read
        // Services.
        host.MediaBrowser = await host.LoadAsync(host._plugin);
        if (withPlayer)
        {
            await host.LoadAsync(new BluOSPlugin.Infrastructure.Plugin.BluOSPlugin());
            // Port 0 lets the OS choose a free port; the listener is stopped right away so
            // PlayerServer can bind the same port.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            host.PlayerPort = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            host._player = PlayerServer.Start(host.PlayerPort, "Living Room");
            // Single requires exactly one onboarded feature that provides discovery, and exactly
            // one discovery service from it.
            var discovery = (IManualAudioComponentDiscoveryService)host._features.OfType<IProvideDiscoveryServices>().Single()
                .GetAllAudioComponentDiscoveryServices().Single();
            var registration = (await discovery.FindByAddressAsync($"127.0.0.1:{host.PlayerPort}", CancellationToken.None))!;
            host.Services.GetRequiredService<IAudioComponentRegistry>().Register(registration);
            host.Player = (await host.Services.GetRequiredService<IAudioComponentManager>().AcquireAsync(registration, "test"))!;
            // Waits up to 50 × 100 ms, about 5 seconds, for Connected, and returns without failing
            // if the status never changes.
            for (var i = 0; i < 50 && host.Player.Status != AudioComponentStatus.Connected; i++)
                await Task.Delay(100);
        }
        return host;
    }

    /// <summary>
    /// Contracts that every plug-in provider takes from the root provider; StartAsync also uses
    /// this list to choose which of them the host object serves.
    /// </summary>
    private static readonly Type[] Forwarded =
    [
        typeof(IDispatcherService), typeof(IGlobalExceptionHandler), typeof(IGeneralUserSettings), typeof(IUserSettings),
        typeof(IFavoriteDevicesService), typeof(IDeviceControlEntitlementService), typeof(IThemeService), typeof(IUsageTelemetry),
        typeof(IAudioComponentUtilitiesResolver<IImage>), typeof(IAudioComponentActionExecutor), typeof(IFeatureManager), typeof(IEntitlementService),
        typeof(IFeatureViewRegistry<Control>), typeof(INotificationService), typeof(IValsaNiaStreamPlaybackSessions),
        typeof(IValsaNiaStreamPlaybackRegistry), typeof(IAudioComponentManager), typeof(IAudioComponentRegistry),
        typeof(IAudioComponentCapabilitiesResolver), typeof(IEcosystemRegistry), typeof(ICommandService), typeof(ICommandRegistry),
        typeof(ICommandHandlerRegistrar), typeof(Microsoft.Extensions.Logging.ILoggerFactory)
    ];

    private async Task<IServiceProvider> LoadAsync(IPlugin plugin)
    {
        var services = new ServiceCollection();
        // The plug-in registers its own services first. The forwarding registrations come after
        // them, and because the last registration of a type wins for single resolution, forwarded
        // contracts take precedence over the plug-in's own.
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        foreach (var contract in Forwarded)
            services.AddSingleton(contract, _ => Services.GetRequiredService(contract));
        // Open generic registration, so ILogger<T> in plug-in services is built on the forwarded
        // ILoggerFactory.
        services.AddSingleton(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Logger<>));
        var provider = services.BuildServiceProvider();
        // The host is passed as the feature manager, so Onboard collects and activates the
        // plug-in's features before InitializeAsync runs.
        await plugin.RegisterFeatures(provider, this);
        await plugin.InitializeAsync(provider);
        return provider;
    }

    public T Get<T>() where T : notnull => MediaBrowser.GetRequiredService<T>();

    /// <summary>
    /// Polls up to 50 times, 100 ms apart, then asserts once more, so a condition still false after
    /// about 5 seconds fails the test.
    /// </summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++)
            await Task.Delay(100);
        Xunit.Assert.True(condition());
    }

    /// <summary>
    /// Disposes the acquired player component before its server, then the media-browser plug-in.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Player?.Dispose();
        if (_player is not null)
            await _player.DisposeAsync();
        _plugin.Dispose();
    }

    // Host services the desktop program supplies.
    public void Invoke(Action action) => action();
    /// <summary>
    /// Like Invoke above, these dispatcher members run the work inline on the caller's thread and
    /// return its task as is.
    /// </summary>
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> asyncAction) => asyncAction();
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => asyncFunc();
    /// <summary>
    /// Reports every exception as handled and never terminates.
    /// </summary>
    public bool HandleException(Exception exception, bool terminateApplication) => true;
    public bool ExtendedLoggingEnabled => false;
    public ThemeMode Theme { get; set; }
    public event UserSettingChangedEvent OnUserSettingChanged;
    /// <summary>
    /// Missing keys read as an empty string. The name-only overloads use an empty path, so
    /// SetValue("x", "v") stores the key "/x".
    /// </summary>
    public string GetValue(string path, string name) => _settings.GetValueOrDefault(path + "/" + name, string.Empty);
    public string GetValue(string name) => GetValue("", name);
    public void SetValue(string path, string name, string value) => _settings[path + "/" + name] = value;
    public void SetValue(string name, string value) => SetValue("", name, value);
    /// <summary>
    /// Returns whole keys, not names: after SetValue("a", "b", "c"), GetKeys("a") yields "a/b". The
    /// ordinal prefix includes the slash, so keys under "ab/" stay out of GetKeys("a").
    /// </summary>
    public string[] GetKeys(string path) => _settings.Keys.Where(k => k.StartsWith(path + "/", StringComparison.Ordinal)).ToArray();
    public void DeleteKey(string path, string name) => _settings.Remove(path + "/" + name);
    public event EventHandler FavoriteDevicesChanged;
    /// <summary>
    /// The favorite-device members do nothing, and the list is always empty.
    /// </summary>
    public FavoriteDevice[] GetFavoriteDevices() => [];
    public Task AddFavoriteDevice(FavoriteDevice device) => Task.CompletedTask;
    public Task ReplaceFavoriteDevice(string previousId, FavoriteDevice replacement) => Task.CompletedTask;
    public void UpdateFavoriteDevice(FavoriteDevice device) { }
    public Task RemoveFavoriteDevice(string id) => Task.CompletedTask;
    // The test's own entitlement: every device may be controlled.
    public int MaxControllableDevices => int.MaxValue;
    public bool CanControl(string componentId) => true;
    public bool CanStoreAdditionalDevice => true;
    public Entitlement[] GetEntitlementsOfCurrentUser() => [];
    public bool HasEntitlement<T>() => false;
    /// <summary>
    /// HasEntitlement is false for every type, so callers that check it first do not reach this
    /// throw.
    /// </summary>
    public T GetEntitlement<T>() => throw new InvalidOperationException("No entitlement in this test.");
    public ThemeMode CurrentTheme => ThemeMode.Light;
    public void SetTheme(ThemeMode theme) { }
    public event EventHandler<ThemeMode> ThemeChanged;
    public void Track(string feature, string action, string detail = null, string source = null, string result = null) { }
    public IEnumerable<IAudioComponentUtility<IImage>> GetUtilitiesFor(IAudioComponent audioComponent) => [];
    public Task ExecuteAsync<TCapability>(string componentId, Func<TCapability, CancellationToken, Task> action, CancellationToken cancellationToken)
        where TCapability : class, ICapability
    {
        // Finds the one active component with this id (Single throws on none or several), then
        // resolves the requested capability for it and runs the action with it, assuming the
        // capability is non-null.
        var component = Services.GetRequiredService<IAudioComponentManager>().ActiveComponents!.Single(c => c.Id == componentId);
        return action(Services.GetRequiredService<IAudioComponentCapabilitiesResolver>().GetCapability<TCapability>(component)!, cancellationToken);
    }
    /// <summary>
    /// Onboard and Remove update the list first, then return the feature's activation or
    /// deactivation task for the caller to await.
    /// </summary>
    public Task Onboard(IFeature feature) { _features.Add(feature); return feature.ActivateAsync(); }
    public Task Remove(IFeature feature) { _features.Remove(feature); return feature.DeactivateAsync(); }
    public IFeature[] GetAllActiveFeatures() => _features.ToArray();
}
