/*
 * Holds the assembly's shared test setup. Fake is a DispatchProxy that records every interface
 * call. Dispatcher runs work inline. SpotifyHost builds a fresh plug-in container for each test.
 * SpotifyHost's static constructor puts an xdg-open script at the front of PATH once per process.
 * Each instance then starts its own web API server, points the plug-in at it through an
 * environment variable, and wires fakes for the host services before the feature is registered,
 * initialised and activated. Secrets persist in the host's Secrets dictionary through handlers on
 * the secret-service fake. Tests read captured calls with Fake.Of(proxy).Args(name).
 */
global using Xunit;
using System.Reflection;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SpotifyWebApi;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;

// The sign-in callback listens on the fixed port 5000, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaNia.SpotifyPlugin.Tests;

/// <summary>
/// Host service stand-in: records each call, answers from <see cref="Handlers"/> by method name,
/// else with an empty value.
/// </summary>
public class Fake : DispatchProxy
{
    /// <summary>
    /// Guarded by a lock in both Invoke and Args, since calls may arrive on other threads while a
    /// test reads them.
    /// </summary>
    public List<(string Method, object?[] Args)> Calls { get; } = [];
    /// <summary>
    /// Keyed by method name alone, so every overload of a method shares one handler.
    /// </summary>
    public Dictionary<string, Func<object?[], object?>> Handlers { get; } = [];

    /// <summary>
    /// DispatchProxy can only build proxies for interfaces, so T must be one.
    /// </summary>
    public static T Create<T>() where T : class => DispatchProxy.Create<T, Fake>();
    /// <summary>
    /// Throws InvalidCastException for any object that is not one of these proxies.
    /// </summary>
    public static Fake Of(object proxy) => (Fake)proxy;
    /// <summary>
    /// Returns a snapshot of each call's arguments for the named method, in call order.
    /// </summary>
    public object?[][] Args(string method) { lock (Calls) return Calls.Where(c => c.Method == method).Select(c => c.Args).ToArray(); }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        lock (Calls) Calls.Add((method!.Name, args ?? []));
        // A handler's return value is passed back as is, so it must match the method's return
        // type.
        if (Handlers.TryGetValue(method.Name, out var handler)) return handler(args ?? []);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [null]);
        // Other value types get their default, such as 0 or false. Reference types and void get
        // null.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>
/// Runs every action at once on the calling thread, so code that would be marshalled to the UI
/// thread runs synchronously inside the test.
/// </summary>
internal sealed class Dispatcher : IDispatcherService
{
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> asyncAction) => asyncAction();
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => asyncFunc();
}

/// <summary>
/// Loads the Spotify plug-in the way PluginManager does for the Mac program (manifest, ConfigureServices with the
/// platform, host services beside the plug-in's, RegisterFeatures, InitializeAsync) against the Web API stand-in on
/// 127.0.0.1, and activates the feature as the feature manager does. The "browser" is an xdg-open on PATH that
/// follows the sign-in page's redirect back to the plug-in's callback.
/// </summary>
internal sealed class SpotifyHost : IDisposable
{
    /// <summary>
    /// Exactly 32 hex digits in mixed case, which the settings page accepts as valid.
    /// </summary>
    public const string ClientId = "0123456789abcdef0123456789ABCDEF";
    /// <summary>
    /// The starting point is offset by process id. For process 1234, the base is 5600 + 34 = 5634,
    /// and the first host then uses 5635 because the counter is incremented before use.
    /// </summary>
    private static int _nextPort = 5600 + Environment.ProcessId % 300;
    public Dictionary<string, object?> Secrets { get; } = [];

    /// <summary>
    /// Each instance takes the next port, so hosts created one after another never share a server
    /// port.
    /// </summary>
    public SpotifyWebApiServer Api { get; } = SpotifyWebApiServer.Start(Interlocked.Increment(ref _nextPort));
    public IAudioComponentRegistry Registry { get; } = Fake.Create<IAudioComponentRegistry>();
    public INotificationService Notifications { get; } = Fake.Create<INotificationService>();
    public IPluginSettingsRegistry<Control> Settings { get; } = Fake.Create<IPluginSettingsRegistry<Control>>();
    public IControlledAudioComponentSelectionService Selection { get; } = Fake.Create<IControlledAudioComponentSelectionService>();
    public IServiceProvider Services { get; }
    public SpotifyFeature Feature => Services.GetRequiredService<SpotifyFeature>();
    public SpotifySettingsCardViewModel Model => Services.GetRequiredService<SpotifySettingsCardViewModel>();

    static SpotifyHost()
    {
        var bin = Directory.CreateTempSubdirectory("spotify-browser").FullName;
        // The script fetches the URL it is given with curl, follows redirects, discards the body
        // and runs in the background. It replaces spaces with %20 first.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\ncurl -s -L -o /dev/null \"$(echo \"$1\" | sed 's/ /%20/g')\" &\n");
        // 0b111_101_101 is mode 755: read, write and execute for the owner, and read and execute
        // for the group and others.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        // Prepended, so this script is found before any other xdg-open on PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public SpotifyHost()
    {
        // The variable is process-wide and is set before the plug-in is configured, so the most
        // recently created host decides which server address it sees.
        Environment.SetEnvironmentVariable("SPOTIFY_WEB_API_SERVER", Api.BaseAddress);
        var manifest = System.Text.Json.JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.manifest.json")),
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter<ApplicationPlatform>() } })!;
        Assert.Contains(ApplicationPlatform.Mac, manifest.SupportedPlatforms);
        IPlugin plugin = new MacSpotifyPlugin();
        Assert.True(plugin.SupportsPlatform(ApplicationPlatform.Mac));

        var secrets = Fake.Create<ISecretService>();
        // Get returns null for a key that was never set.
        Fake.Of(secrets).Handlers["Get"] = a => Secrets.GetValueOrDefault((string)a[0]!);
        // Set stores its second argument under the key given first.
        Fake.Of(secrets).Handlers["Set"] = a => Secrets[(string)a[0]!] = a[1];
        var services = new ServiceCollection();
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        // These come after the plug-in's registrations, so they win any single-service lookup. The
        // open-generic ILogger<> gives every category a logger that discards output.
        services.AddSingleton<IDispatcherService, Dispatcher>().AddSingleton(Registry).AddSingleton(Notifications).AddSingleton(Settings)
            .AddSingleton(Selection).AddSingleton(secrets).AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // The type is only known at run time, so Fake.Create<T> is closed over it by reflection
        // and called to make each fake.
        foreach (var host in new[] { typeof(IFeatureManager), typeof(ICommandService), typeof(IAudioComponentCapabilitiesResolver), typeof(IEcosystemRegistry),
                     typeof(IExternalUrlService), typeof(IUsageTelemetry) })
            services.AddSingleton(host, typeof(Fake).GetMethod(nameof(Fake.Create))!.MakeGenericMethod(host).Invoke(null, null)!);
        Services = services.BuildServiceProvider();
        // A constructor cannot await, so the setup tasks are blocked on in turn.
        plugin.RegisterFeatures(Services, Services.GetRequiredService<IFeatureManager>()).GetAwaiter().GetResult();
        plugin.InitializeAsync(Services).GetAwaiter().GetResult();
        // The feature-manager fake does not activate anything, so activation is done here
        // explicitly.
        Feature.ActivateAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The first argument of the most recent Register call on the settings registry. It throws if
    /// the plug-in registered no page.
    /// </summary>
    public PluginSettingsPage<Control> SettingsPage => (PluginSettingsPage<Control>)Fake.Of(Settings).Args("Register").Last()[0]!;

    /// <summary>Links the account as the settings page does and creates and connects the player the registrar registered.</summary>
    public async Task<IAudioComponent> LinkAsync()
    {
        // This is the same sequence as the connect test. The registrar registers the player with
        // the registry once the account is linked.
        Model.Activate();
        Model.ClientId = ClientId;
        await Model.ConnectAsync();
        // Uses the most recent registration, so a repeated link picks the newest one.
        var registration = (AudioComponentRegistration)Fake.Of(Registry).Args("Register").Last()[0]!;
        // The registration's own provider builds the component, which is then connected before it
        // is returned.
        var component = registration.Provider.CreateFrom(registration);
        await component.StartConnecting(CancellationToken.None);
        return component;
    }

    /// <summary>
    /// Single fails when the feature offers zero or several capabilities of type T for the
    /// component.
    /// </summary>
    public T Capability<T>(IAudioComponent component) => Feature.GetCapabilitiesFor(component).OfType<T>().Single();

    public void Dispose()
    {
        (Services as IDisposable)?.Dispose();
        Api.Dispose();
    }
}
