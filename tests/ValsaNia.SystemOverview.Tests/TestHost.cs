/*
 * Supplies the harness the system overview tests run on. It provides a headless Avalonia app
 * rendered with Skia, a per-run data folder set up when the assembly loads, and a DispatchProxy
 * that records host service calls and answers with empty values. LoadedPlugin wires the Mac plugin
 * against those recorders, a UI-thread dispatcher and a list-backed view registry. It then
 * registers and initialises the plugin's features in that order, before any test touches them.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.SystemOverview.Tests;

public sealed class TestApp : Application
{
    /// <summary>
    /// UseHeadlessDrawing is false so Skia draws real pixels, which the PNG export test needs.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public static class Headless
{
    /// <summary>
    /// A single session serves the whole run and is started when Headless is first used.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    /// <summary>
    /// Both overloads block the test thread until the action has run on the session's UI thread;
    /// the async one unwraps, so the awaited work finishes and its exceptions surface.
    /// </summary>
    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
    public static void Run(Func<Task> action) => Session.Dispatch(action, CancellationToken.None).Unwrap().GetAwaiter().GetResult();
}

internal static class DataFolder
{
    /// <summary>
    /// system-overview.json goes to LocalApplicationData, which follows XDG_DATA_HOME here: every test
    /// run gets its own folder.
    /// </summary>
    internal static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vn-systemoverview-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs when the assembly loads, before any test, so the variable is set
    /// before anything reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that does not exist.
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
    }

    /// <summary>
    /// The plugin saves its layout in a subfolder of that data folder.
    /// </summary>
    internal static string LayoutFile => System.IO.Path.Combine(Path, "ValsaNia", "system-overview.json");
}

/// <summary>
/// Host service stand-in: records each call and answers with empty values (empty lists, completed tasks).
/// </summary>
public class Recorder : DispatchProxy
{
    /// <summary>
    /// Calls are kept in order of arrival, and the lock guards against calls from several threads.
    /// </summary>
    public List<(string Method, object?[] Args)> Calls { get; } = [];

    /// <summary>
    /// Create makes a proxy that implements T, and Of casts such a proxy back so its calls can be
    /// read.
    /// </summary>
    public static T Create<T>() where T : class => DispatchProxy.Create<T, Recorder>();
    public static Recorder Of(object proxy) => (Recorder)proxy;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // A null args array is stored as an empty one, so tests can read Args without a null
        // check.
        lock (Calls) Calls.Add((method!.Name, args ?? []));
        return Empty(method.ReturnType);
    }

    /// <summary>
    /// Worked cases: Task&lt;IReadOnlyList&lt;string&gt;&gt; gives a completed task holding an
    /// empty string array, Task&lt;int&gt; a completed 0, and string or any other class gives null.
    /// </summary>
    private static object? Empty(Type type)
    {
        if (type == typeof(void) || type == typeof(string)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [Empty(type.GetGenericArguments()[0])]);
        if (type.IsValueType) return Activator.CreateInstance(type);
        if (type.IsArray) return Array.CreateInstance(type.GetElementType()!, 0);
        // Covers one-argument generic collection interfaces such as IEnumerable<T> or
        // IReadOnlyList<T>, which an empty T array implements; two-argument ones such as
        // dictionaries fall through to null.
        if (type.IsGenericType && type.IsInterface && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.GetGenericArguments().Length == 1)
            return Array.CreateInstance(type.GetGenericArguments()[0], 0);
        return null;
    }
}

/// <summary>
/// Sends every call to Avalonia's UI thread.
/// </summary>
internal sealed class UiDispatcher : IDispatcherService
{
    public void Invoke(Action action) => Dispatcher.UIThread.Invoke(action);
    public T Invoke<T>(Func<T> func) => Dispatcher.UIThread.Invoke(func);
    /// <summary>
    /// GetTask turns the dispatcher operation into a Task.
    /// </summary>
    public Task InvokeAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
    public Task InvokeAsync(Func<Task> asyncAction) => Dispatcher.UIThread.InvokeAsync(asyncAction);
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => Dispatcher.UIThread.InvokeAsync(asyncFunc);
}

/// <summary>
/// Keeps views in a list and raises Changed after each register or unregister; Activate only raises
/// ActivationRequested.
/// </summary>
internal sealed class ViewRegistry : IFeatureViewRegistry<Control>
{
    private readonly List<IFeatureView<Control>> _views = [];
    public IReadOnlyList<IFeatureView<Control>> Views => _views;
    public event Action? Changed;
    public event Action<string>? ActivationRequested;
    public void Register(IFeatureView<Control> view) { _views.Add(view); Changed?.Invoke(); }
    /// <summary>
    /// Removes every view with that id, not just the first.
    /// </summary>
    public void Unregister(string id) { _views.RemoveAll(view => view.Id == id); Changed?.Invoke(); }
    public void Activate(string id) => ActivationRequested?.Invoke(id);
}

/// <summary>
/// Loads the plug-in the way PluginManager does: ConfigureServices with the platform, a provider that
/// falls back to the host's services, RegisterFeatures, InitializeAsync.
/// </summary>
internal sealed class LoadedPlugin
{
    public ViewRegistry Views { get; } = new();
    public IFeatureManager FeatureManager { get; } = Recorder.Create<IFeatureManager>();
    public ICommandHandlerRegistrar Handlers { get; } = Recorder.Create<ICommandHandlerRegistrar>();
    public IServiceProvider Services { get; }

    public LoadedPlugin(Action<IServiceCollection>? hostServices = null)
    {
        IPlugin plugin = new ValsaNia.SystemOverviewPlugin.MacSystemOverviewPlugin();
        var services = new ServiceCollection();
        // The plugin's own registrations go in first.
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        services.AddSingleton<IDispatcherService, UiDispatcher>();
        services.AddSingleton<IFeatureViewRegistry<Control>>(Views);
        services.AddSingleton(FeatureManager);
        services.AddSingleton(Handlers);
        // Each listed host interface gets a Recorder proxy, built by invoking the generic Create
        // through reflection because the type is only known at run time.
        foreach (var host in new[]
        {
            typeof(ValsaNia.Contracts.Infrastructure.Notifications.INotificationService), typeof(ICommandRegistry),
            typeof(ValsaNia.Contracts.Features.AudioComponents.IAudioComponentRegistry), typeof(ValsaNia.Contracts.Features.AudioComponents.IAudioComponentManager),
            typeof(ValsaNia.Contracts.Features.AudioComponents.IAudioComponentCapabilitiesResolver), typeof(ValsaNia.Contracts.Features.Ecosystems.IEcosystemRegistry),
            typeof(ValsaNia.Contracts.Features.FavoriteDevices.IFavoriteDevicesService), typeof(ValsaNia.Contracts.Features.ProductInformationCatalog.Services.IProductInformationCatalog),
            typeof(ValsaNia.Contracts.Features.Settings.IUserSettings), typeof(ValsaNia.Contracts.Features.Licensing.IDeviceControlEntitlementService),
            typeof(IExternalUrlService), typeof(ValsaNia.Contracts.Features.FavoriteDevices.IFavoriteDeviceAddInterceptorRegistry),
            typeof(ValsaNia.Contracts.Features.Telemetry.IUsageTelemetry)
        })
            services.AddSingleton(host, typeof(Recorder).GetMethod(nameof(Recorder.Create))!.MakeGenericMethod(host).Invoke(null, null)!);
        // hostServices runs last, so its registrations win over the recorders for the same service
        // type.
        hostServices?.Invoke(services);
        Services = services.BuildServiceProvider();
        // Features are registered and then initialised, and both are waited on before the
        // constructor returns.
        plugin.RegisterFeatures(Services, FeatureManager).GetAwaiter().GetResult();
        plugin.InitializeAsync(Services).GetAwaiter().GetResult();
    }
}

/// <summary>
/// One active feature whose discovery service finds one music player that the registry already holds.
/// </summary>
internal sealed class RegisteredPlayerHost : IFeatureManager, IProvideDiscoveryServices, IAudioComponentDiscoveryService, IAudioComponentRegistry
{
    /// <summary>
    /// The registration id is "player-1", and its only component type is MusicPlayer.
    /// </summary>
    private sealed class Registration() : AudioComponentRegistration("player-1", null!, "Test", "Player", "Player",
        new ImageData(""), [AudioComponentType.MusicPlayer]);

    public AudioComponentRegistration Player { get; } = new Registration();
    public string DisplayName => "Player feature";
    public Task ActivateAsync() => Task.CompletedTask;
    public Task DeactivateAsync() => Task.CompletedTask;
    public Task Onboard(IFeature feature) => Task.CompletedTask;
    public Task Remove(IFeature feature) => Task.CompletedTask;
    /// <summary>
    /// The host is its own single active feature and its own single discovery service.
    /// </summary>
    public IFeature[] GetAllActiveFeatures() => [this];
    public IAudioComponentDiscoveryService[] GetAllAudioComponentDiscoveryServices() => [this];

    public Task StartNewDiscoveryAsync(Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound,
        Action<IAudioComponentDiscoveryService> onCompleted, CancellationToken ct)
    {
        // Discovery is synchronous: the player and then completion are reported before the task is
        // returned.
        onComponentFound(this, Player);
        onCompleted(this);
        return Task.CompletedTask;
    }

    public void Initialize() { }
    public void Register(AudioComponentRegistration registration) { }
    public void Unregister(string registrationId) { }
    /// <summary>
    /// Returns the player when any requested type is one of its types; with no types requested, Any
    /// is false and the array is empty.
    /// </summary>
    public AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes) =>
        componentTypes.Any(Player.ComponentTypes.Contains) ? [Player] : [];
    public AudioComponentRegistration? FindRegistrationById(string registrationId) => registrationId == Player.Id ? Player : null;
}
