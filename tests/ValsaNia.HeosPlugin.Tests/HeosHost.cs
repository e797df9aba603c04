/*
 * Builds the HEOS plug-in for tests: Fake answers interface calls through DispatchProxy, and
 * HeosHost builds a service provider with the plug-in's services plus Fake proxies for every host
 * service, then connects components to a HeosStandIn. Secrets, the active components and the saved
 * favourites live in HeosHost's own dictionary and lists, which the proxies read through handlers
 * on each call, so a test changes what the plug-in sees by editing those lists. The constructor
 * starts Device, then runs ConfigureServices, BuildServiceProvider, RegisterFeatures and
 * InitializeAsync in that order; disposal releases components before the device.
 */
global using Xunit;
using System.Reflection;
using HeosPlayerStandIn;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Infrastructure.Network;
using ValsaNia.Contracts.Infrastructure.Network.Discovery;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.HeosPlugin.Features.HeosSupport;
using ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

// The stand-in listens on the device's fixed ports (1255, 23, 60006), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaNia.HeosPlugin.Tests;

/// <summary>
/// Host service stand-in: records each call, answers from <see cref="Handlers"/> by method name,
/// else with an empty value.
/// </summary>
public class Fake : DispatchProxy
{
    /// <summary>
    /// Calls is appended under a lock on itself, so concurrent proxy calls do not corrupt the list;
    /// Handlers is read without a lock, so it should be filled before the proxy is used.
    /// </summary>
    public List<(string Method, object?[] Args)> Calls { get; } = [];
    public Dictionary<string, Func<object?[], object?>> Handlers { get; } = [];

    /// <summary>
    /// DispatchProxy.Create returns a T whose every member call goes through Invoke; Of casts such
    /// a proxy back to Fake to reach its Calls and Handlers.
    /// </summary>
    public static T Create<T>() where T : class => DispatchProxy.Create<T, Fake>();
    public static Fake Of(object proxy) => (Fake)proxy;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Property reads arrive as accessor methods named get_X, which is why handlers are keyed
        // by names such as get_ActiveComponents.
        lock (Calls) Calls.Add((method!.Name, args ?? []));
        return Handlers.TryGetValue(method.Name, out var handler) ? handler(args ?? []) : Empty(method.ReturnType);
    }

    /// <summary>
    /// Returns a default for a return type: null for void, string and other classes, a completed
    /// Task, a Task&lt;T&gt; finished with Empty(T) through a reflected Task.FromResult, a default
    /// struct, or a zero-length array. For example Task&lt;int[]&gt; yields a completed task
    /// holding an empty int array.
    /// </summary>
    private static object? Empty(Type type)
    {
        if (type == typeof(void) || type == typeof(string)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [Empty(type.GetGenericArguments()[0])]);
        if (type.IsValueType) return Activator.CreateInstance(type);
        if (type.IsArray) return Array.CreateInstance(type.GetElementType()!, 0);
        return null;
    }
}

/// <summary>
/// Loads the HEOS plug-in the way PluginManager does (ConfigureServices with the platform, host
/// services beside the plug-in's, RegisterFeatures, InitializeAsync) next to a fresh HEOS stand-in.
/// </summary>
internal sealed class HeosHost : IAsyncDisposable
{
    /// <summary>
    /// Backing store for the ISecretService proxy: Get returns null for an unknown key through
    /// GetValueOrDefault, and Set overwrites any earlier value.
    /// </summary>
    private readonly Dictionary<string, object?> _secrets = [];

    public HeosStandIn Device { get; } = new();
    public List<IAudioComponent> Active { get; } = [];
    public List<FavoriteDevice> Favorites { get; } = [];
    public INotificationService Notifications { get; } = Fake.Create<INotificationService>();
    public IAudioComponentRegistry Registry { get; } = Fake.Create<IAudioComponentRegistry>();
    public IFeatureManager FeatureManager { get; } = Fake.Create<IFeatureManager>();
    public IServiceProvider Services { get; }
    internal HeosSupport Support => Services.GetRequiredService<HeosSupport>();

    public HeosHost()
    {
        // The device is started before the plug-in is built, so it is already listening when
        // InitializeAsync and the later connections run.
        Device.Start();
        var secrets = Fake.Create<ISecretService>();
        Fake.Of(secrets).Handlers["Get"] = a => _secrets.GetValueOrDefault((string)a[0]!);
        Fake.Of(secrets).Handlers["Set"] = a => _secrets[(string)a[0]!] = a[1];
        var manager = Fake.Create<IAudioComponentManager>();
        // Handlers copy the lists with ToArray on every call, so items a test adds later are seen
        // by the next call.
        Fake.Of(manager).Handlers["get_ActiveComponents"] = _ => Active.ToArray();
        var favorites = Fake.Create<IFavoriteDevicesService>();
        Fake.Of(favorites).Handlers["GetFavoriteDevices"] = _ => Favorites.ToArray();

        IPlugin plugin = new ValsaNia.HeosPlugin.Infrastructure.Plugin.HeosPlugin();
        var services = new ServiceCollection();
        // Plug-in registrations come first and host services after; Microsoft's container resolves
        // the last registration of a type, so these host singletons take effect for single
        // resolves.
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        services.AddLogging();
        services.AddSingleton(Notifications).AddSingleton(Registry).AddSingleton(FeatureManager)
            .AddSingleton(secrets).AddSingleton(manager).AddSingleton(favorites);
        // These host services get no handlers, so every call on them returns Empty's default;
        // Create<T> is reached by reflection because each type is only known at run time.
        foreach (var host in new[] { typeof(ICommandService), typeof(INetworkService), typeof(ISsdpDiscoveryService),
                     typeof(IAudioComponentCapabilitiesResolver), typeof(IEcosystemRegistry) })
            services.AddSingleton(host, typeof(Fake).GetMethod(nameof(Fake.Create))!.MakeGenericMethod(host).Invoke(null, null)!);
        Services = services.BuildServiceProvider();
        // Constructors cannot await, so RegisterFeatures and then InitializeAsync are waited on
        // synchronously, one after the other.
        plugin.RegisterFeatures(Services, FeatureManager).GetAwaiter().GetResult();
        plugin.InitializeAsync(Services).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds an amplifier favourite whose id is "fav-" plus the host, with the MAC
    /// 00:05:CD:00:00:01 that the discovery test compares against.
    /// </summary>
    public static FavoriteDevice Favorite(string host, string model = "Denon AVR-X2700H") =>
        new("fav-" + host, "HeosFeature", model, [AudioComponentType.Amplifier], "Denon", model, "", "00:05:CD:00:00:01", host, 0.5);

    /// <summary>Creates the component for a saved favourite and connects it to the stand-in.</summary>
    public async Task<HeosAudioComponent> ConnectAsync(string host = "127.0.0.1", string model = "Denon AVR-X2700H")
    {
        // Goes from favourite to registration to component as the plug-in does; the component
        // joins Active only after StartConnecting returns, so the manager proxy lists it from then
        // on and DisposeAsync disposes it.
        var component = (HeosAudioComponent)Support.CreateFrom(Support.CreateDeviceRegistration(Favorite(host, model)));
        await component.StartConnecting(CancellationToken.None);
        Active.Add(component);
        return component;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a timeout
        // fails with the condition still false.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        // Components are disposed before the device is.
        foreach (var component in Active.OfType<IDisposable>()) component.Dispose();
        await Device.DisposeAsync();
    }
}
