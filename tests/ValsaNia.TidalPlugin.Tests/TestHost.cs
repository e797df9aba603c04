global using Xunit;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using TidalApi;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.TidalPlugin.Features.Tidal;

// The sign-in callback listens on the fixed port 5001, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaNia.TidalPlugin.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public static class Headless
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Starts work on the UI thread and runs its loop, as the program does, until the condition holds.</summary>
    public static void RunUntil(Action start, Func<bool> condition) => Run(() =>
    {
        using var done = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        start();
        global::Avalonia.Threading.DispatcherTimer.Run(() => { if (condition()) done.Cancel(); return !condition(); }, TimeSpan.FromMilliseconds(20));
        global::Avalonia.Threading.Dispatcher.UIThread.MainLoop(done.Token);
        Assert.True(condition());
    });

    public static async Task UntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>
/// Host service stand-in: records each call, answers from <see cref="Handlers"/> by method name,
/// else with an empty value.
/// </summary>
public class Fake : DispatchProxy
{
    public List<(string Method, object?[] Args)> Calls { get; } = [];
    public Dictionary<string, Func<object?[], object?>> Handlers { get; } = [];

    public static T Create<T>() where T : class => DispatchProxy.Create<T, Fake>();
    public static Fake Of(object proxy) => (Fake)proxy;
    public bool Called(string method) { lock (Calls) return Calls.Any(c => c.Method == method); }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        lock (Calls) Calls.Add((method!.Name, args ?? []));
        if (Handlers.TryGetValue(method.Name, out var handler)) return handler(args ?? []);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [null]);
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

internal sealed class Dispatcher : IDispatcherService
{
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> asyncAction) => asyncAction();
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => asyncFunc();
}

/// <summary>
/// Loads the Tidal plug-in the way PluginManager does for the Mac program (manifest, ConfigureServices
/// with the platform, host services beside the plug-in's, entitlements, RegisterFeatures, InitializeAsync)
/// against a Tidal API stand-in on 127.0.0.1, and activates the feature as the feature manager does.
/// </summary>
internal sealed class TidalHost : IDisposable
{
    private static int _nextPort = 5180 + Environment.ProcessId % 400;
    private readonly Dictionary<string, object?> _secrets = [];
    private readonly List<Entitlement> _entitlements = [];

    public TidalApiServer Api { get; } = TidalApiServer.Start(Interlocked.Increment(ref _nextPort));
    public IAudioComponentRegistry Registry { get; } = Fake.Create<IAudioComponentRegistry>();
    public IFeatureManager FeatureManager { get; } = Fake.Create<IFeatureManager>();
    public IPluginSettingsRegistry<Control> Settings { get; } = Fake.Create<IPluginSettingsRegistry<Control>>();
    public IControlledAudioComponentSelectionService Selection { get; } = Fake.Create<IControlledAudioComponentSelectionService>();
    public IExternalUrlService Browser { get; } = Fake.Create<IExternalUrlService>();
    public IServiceProvider Services { get; }
    public TidalFeature Feature => Services.GetRequiredService<TidalFeature>();

    /// <param name="licenses">The tiers the licence hands to plug-ins, in order.</param>
    /// <param name="configure">Host-side replacements, applied after the plug-in's registrations.</param>
    public TidalHost(LicenseTypes[] licenses, Action<IServiceCollection>? configure = null)
    {
        var manifest = System.Text.Json.JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.manifest.json")),
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter<ApplicationPlatform>() } })!;
        Assert.Contains(ApplicationPlatform.Mac, manifest.SupportedPlatforms);
        IPlugin plugin = new MacTidalPlugin();
        Assert.True(plugin.SupportsPlatform(ApplicationPlatform.Mac));

        var secrets = Fake.Create<ISecretService>();
        Fake.Of(secrets).Handlers["Get"] = a => _secrets.GetValueOrDefault((string)a[0]!);
        Fake.Of(secrets).Handlers["Set"] = a => _secrets[(string)a[0]!] = a[1];
        var settings = Fake.Create<IUserSettings>();
        Fake.Of(settings).Handlers["GetValue"] = a => a is ["Tidal", "BaseAddress"] ? Api.BaseAddress : null;
        var entitlements = Fake.Create<IEntitlementService>();
        Fake.Of(entitlements).Handlers["HasEntitlement"] = _ => _entitlements.OfType<ValsaNia.TidalPlugin.Features.Tidal.Entitlement.TidalEntitlement>().Any();
        Fake.Of(entitlements).Handlers["GetEntitlement"] = _ => _entitlements.OfType<ValsaNia.TidalPlugin.Features.Tidal.Entitlement.TidalEntitlement>().Single();
        // The browser: follows the sign-in page's redirect back to the plug-in's callback.
        Fake.Of(Browser).Handlers["OpenUrl"] = a => { _ = Visit((string)a[0]!); return null; };

        var services = new ServiceCollection();
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        services.AddSingleton<IDispatcherService, Dispatcher>().AddSingleton(Registry).AddSingleton(FeatureManager).AddSingleton(Settings)
            .AddSingleton(Selection).AddSingleton(Browser).AddSingleton(secrets).AddSingleton(settings).AddSingleton(entitlements);
        foreach (var host in new[] { typeof(INotificationService), typeof(ICommandService), typeof(IAudioComponentCapabilitiesResolver), typeof(IEcosystemRegistry) })
            services.AddSingleton(host, typeof(Fake).GetMethod(nameof(Fake.Create))!.MakeGenericMethod(host).Invoke(null, null)!);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        foreach (var license in licenses)
            plugin.CompoundEntitlements(license, _entitlements);
        plugin.RegisterFeatures(Services, FeatureManager).GetAwaiter().GetResult();
        plugin.InitializeAsync(Services).GetAwaiter().GetResult();
        // The feature manager activates an onboarded feature when the licence entitles it.
        if (Feature.IsEntitled(entitlements))
            Feature.ActivateAsync().GetAwaiter().GetResult();
    }

    /// <summary>Requests a page the way a browser does (redirects followed, the callback's self-signed certificate accepted).</summary>
    public static async Task<HttpResponseMessage> Visit(string url)
    {
        using var browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
        return await browser.GetAsync(url);
    }

    public PluginSettingsPage<Control> SettingsPage => (PluginSettingsPage<Control>)Fake.Of(Settings).Calls.Last(c => c.Method == "Register").Args[0]!;

    /// <summary>Creates the player as the host does once the registrar registered it, and connects it.</summary>
    public IAudioComponent Connect()
    {
        var registration = (AudioComponentRegistration)Fake.Of(Registry).Calls.Last(c => c.Method == "Register").Args[0]!;
        var component = registration.Provider.CreateFrom(registration);
        component.StartConnecting(CancellationToken.None).GetAwaiter().GetResult();
        return component;
    }

    public void Dispose()
    {
        (Services as IDisposable)?.Dispose();
        Api.Dispose();
    }
}
