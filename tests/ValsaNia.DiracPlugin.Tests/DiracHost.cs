/*
 * Acts as the desktop host for two plug-ins in headless Avalonia tests. Each host contract is a
 * DispatchProxy whose calls reach Answer, which logs them and picks a response by interface and
 * method name. Registrations, commands, features and providers are stored in lists shared by both
 * plug-ins, and calls with no case get a default value for their return type. LoadAsync loads the
 * BluOSPlugin and then MacDiracPlugin, each into its own provider; tests connect a player through
 * the discovery feature and read what the plug-ins registered.
 */
global using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using BluOSPlayer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;

// The headless UI session is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaNia.DiracPlugin.Tests;

public sealed class TestApp : Application
{
    // The desktop program's theme, which gives the views' controls their templates.
    public override void Initialize() => Styles.Add(new global::Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public static class Headless
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}

internal sealed class Dispatcher : IDispatcherService
{
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> asyncAction) => asyncAction();
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => asyncFunc();
}

/// <summary>Forwards every call on a host interface to <see cref="DiracHost.Answer"/>.</summary>
public class HostProxy : DispatchProxy
{
    internal DiracHost Host = null!;
    /// <summary>
    /// Missing arguments arrive as an empty array, so Answer can index args without a null check.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => Host.Answer(method!, args ?? []);
}

/// <summary>
/// Plays the desktop's side for the Dirac plug-in and the BluOS plug-in, loading each the way PluginManager
/// does (ConfigureServices with the platform, host services beside the plug-in's, entitlements for the
/// licence tiers given, RegisterFeatures, InitializeAsync). Components, commands and capability providers
/// are kept in lists the tests read.
/// </summary>
public sealed class DiracHost : IAsyncDisposable
{
    /// <summary>
    /// Each of these contracts gets its own proxy in every plug-in load, and all of them answer
    /// through this host.
    /// </summary>
    private static readonly Type[] HostServices =
    [
        typeof(IEntitlementService), typeof(IAudioComponentCapabilitiesResolver), typeof(IAudioComponentRegistry),
        typeof(IAudioComponentManager), typeof(IControlledAudioComponentResolver), typeof(IAudioComponentActionExecutor),
        typeof(ICommandHandlerRegistrar), typeof(ICommandRegistry), typeof(ICommandService), typeof(IFeatureManager),
        typeof(IFeatureViewRegistry<Control>), typeof(ValsaNia.Contracts.Infrastructure.Notifications.INotificationService),
        typeof(ValsaNia.Contracts.Features.Telemetry.IUsageTelemetry), typeof(ValsaNia.Contracts.Features.DevelopmentTools.IDevelopmentTools),
        typeof(IExternalUrlService), typeof(ISecondaryModeActivationService), typeof(IBindableCommandService),
        typeof(ValsaNia.Contracts.Features.Presets.IPresetsService), typeof(ValsaNia.Contracts.Features.Settings.IUserSettings),
        typeof(ValsaNia.Contracts.Features.Settings.IGeneralUserSettings), typeof(ValsaNia.Contracts.Features.Ecosystems.IEcosystemRegistry),
        typeof(ValsaNia.Contracts.Features.FavoriteDevices.IFavoriteDevicesService),
        typeof(ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl.ISoundControlCommandFactory),
    ];

    private readonly List<PlayerServer> _players = [];
    /// <summary>
    /// Filled by each plug-in's CompoundEntitlements for the requested tiers and read by
    /// HasEntitlement and GetEntitlement.
    /// </summary>
    public List<Entitlement> Entitlements { get; } = [];
    /// <summary>
    /// Keyed by command id; registering the same id again replaces the handler.
    /// </summary>
    public Dictionary<string, Func<ICommand, Task<IOperationResult>>> Handlers { get; } = [];
    public List<ICommand> Commands { get; } = [];
    public List<IProvideAudioComponentCapabilities> Providers { get; } = [];
    public List<AudioComponentRegistration> Registrations { get; } = [];
    public List<IAudioComponent> Components { get; } = [];
    public List<IFeature> Features { get; } = [];
    public List<ValsaNia.Contracts.Features.Presets.Preset> Presets { get; } = [];
    public List<(string Method, object?[] Args)> Calls { get; } = [];
    /// <summary>
    /// FindControlledAudioComponent returns Amplifier for the amplifier type and Player for any
    /// other type; ConnectBluOSAsync sets both.
    /// </summary>
    public IAudioComponent? Amplifier { get; set; }
    public IAudioComponent? Player { get; set; }
    public IFeatureView<Control>? View { get; private set; }
    public MacDiracPlugin Plugin { get; } = new();
    public IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// Single throws unless exactly one onboarded feature derives from
    /// DiracFeatureBase&lt;Control&gt;.
    /// </summary>
    public Avalonia.DiracFeature Dirac => (Avalonia.DiracFeature)Features.OfType<Features.Dirac.DiracFeatureBase<Control>>().Single();

    /// <summary>Loads the BluOS plug-in, then the Dirac plug-in with the entitlements of the given tiers.</summary>
    public static async Task<DiracHost> LoadAsync(params LicenseTypes[] tiers)
    {
        var host = new DiracHost();
        // The first plug-in gets no tiers, so it adds no entitlements; its features still land in
        // Features before the second plug-in loads.
        await host.LoadPluginAsync(new ValsaNia.BluOSPlugin.Infrastructure.Plugin.BluOSPlugin(), []);
        // Only the second provider is kept in Services.
        host.Services = await host.LoadPluginAsync(host.Plugin, tiers);
        return host;
    }

    private async Task<IServiceProvider> LoadPluginAsync(IPlugin plugin, LicenseTypes[] tiers)
    {
        var services = new ServiceCollection();
        // The plug-in registers first and the host services follow. Microsoft dependency injection
        // resolves a single service to its last registration, so these replace any plug-in
        // registration of the same type.
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddSingleton<IDispatcherService, Dispatcher>();
        foreach (var contract in HostServices)
        {
            // Create builds a type that implements the contract and derives from HostProxy, hence
            // the cast used to set Host.
            var proxy = (HostProxy)DispatchProxy.Create(contract, typeof(HostProxy));
            proxy.Host = this;
            services.AddSingleton(contract, proxy);
        }
        // Entitlements are gathered before the provider is built and before RegisterFeatures runs.
        foreach (var tier in tiers)
            plugin.CompoundEntitlements(tier, Entitlements);
        var provider = services.BuildServiceProvider();
        // The feature manager resolved here is a proxy, so Onboard goes through Answer, which
        // records and activates each feature.
        await plugin.RegisterFeatures(provider, provider.GetRequiredService<IFeatureManager>());
        await plugin.InitializeAsync(provider);
        return provider;
    }

    /// <summary>Starts a BluOS player stand-in, identifies it by address as Add device does and connects it.</summary>
    public async Task<(PlayerServer Player, IAudioComponent Component)> ConnectBluOSAsync()
    {
        // Port 0 yields a free loopback port, which is released before PlayerServer binds it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var player = PlayerServer.Start(port, "Living Room", "90:56:82:00:00:01");
        _players.Add(player);
        // Exactly one onboarded feature may offer discovery services, and it must offer exactly
        // one, a manual one; otherwise Single or the cast throws.
        var discovery = (IManualAudioComponentDiscoveryService)Features.OfType<IProvideDiscoveryServices>().Single().GetAllAudioComponentDiscoveryServices().Single();
        var registration = (await discovery.FindByAddressAsync($"127.0.0.1:{port}", CancellationToken.None))!;
        // Registered here by hand so GetAllRegistrations and FindRegistrationById can find it.
        Registrations.Add(registration);
        var component = registration.Provider.CreateFrom(registration)!;
        // Kept before connecting, so DisposeAsync disposes it even if connecting fails.
        Components.Add(component);
        // StartConnecting is bound at run time on the component's actual type.
        await ((dynamic)component).StartConnecting(CancellationToken.None);
        Assert.Equal(AudioComponentStatus.Connected, component.Status);
        // The one player serves as both the amplifier and the player.
        Amplifier = Player = component;
        return (player, component);
    }

    public ICapability[] CapabilitiesFor(IAudioComponent component) => Providers.SelectMany(p => p.GetCapabilitiesFor(component)).ToArray();

    public static async Task Eventually(Func<bool> condition)
    {
        // Up to 50 checks 100 ms apart, about 5 seconds, then one final check decides.
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>The host's answer to a call on one of its services.</summary>
    internal object? Answer(MethodInfo method, object?[] args)
    {
        lock (Calls) Calls.Add((method.Name, args));
        // The first generic argument of the called method, such as T of HasEntitlement<T>; it is
        // null for non-generic methods.
        var type = method.GetGenericArguments().FirstOrDefault();
        // The key joins the interface name and the method name. Property getters appear as
        // get_Name, a generic interface carries its arity as in IFeatureViewRegistry`1, and
        // overloads share one case.
        switch ($"{method.DeclaringType!.Name}.{method.Name}")
        {
            // True when any entitlement is an instance of the requested type.
            case "IEntitlementService.HasEntitlement": return Entitlements.Any(type!.IsInstanceOfType);
            case "IEntitlementService.GetEntitlement": return Entitlements.First(type!.IsInstanceOfType);
            case "IAudioComponentCapabilitiesResolver.Register": Providers.Add((IProvideAudioComponentCapabilities)args[0]!); return null;
            case "IAudioComponentCapabilitiesResolver.GetCapabilitiesFor": return CapabilitiesFor((IAudioComponent)args[0]!);
            case "IAudioComponentRegistry.Register": Registrations.Add((AudioComponentRegistration)args[0]!); return null;
            // Returns registrations that share at least one requested type. For example, asking
            // for Amplifier finds a registration typed Amplifier and MusicPlayer, while an empty
            // request finds none.
            case "IAudioComponentRegistry.GetAllRegistrations":
                return Registrations.Where(r => ((AudioComponentType[])args[0]!).Any(r.ComponentTypes.Contains)).ToArray();
            case "IAudioComponentRegistry.FindRegistrationById": return Registrations.FirstOrDefault(r => r.Id == (string)args[0]!);
            case "IAudioComponentManager.get_ActiveComponents": return Components.ToArray();
            case "IControlledAudioComponentResolver.FindControlledAudioComponent":
                return (AudioComponentType)args[0]! == AudioComponentType.Amplifier ? Amplifier : Player;
            case "IAudioComponentActionExecutor.ExecuteAsync":
                // args holds a component id, a delegate and that delegate's argument. The first
                // capability of the generic type on that component is passed to the delegate with
                // the argument, and the delegate's result goes back to the caller; Single throws
                // if no component has the id.
                var capability = CapabilitiesFor(Components.Single(c => c.Id == (string)args[0]!)).First(type!.IsInstanceOfType);
                return ((Delegate)args[1]!).DynamicInvoke(capability, args[2]);
            case "ICommandHandlerRegistrar.RegisterHandler": Handlers[(string)args[0]!] = (Func<ICommand, Task<IOperationResult>>)args[1]!; return null;
            case "ICommandRegistry.Register": Commands.Add((ICommand)args[0]!); return null;
            case "ICommandRegistry.Unregister": Commands.Remove((ICommand)args[0]!); return null;
            case "ICommandRegistry.FindCommand": return Commands.FirstOrDefault(c => c.Id == (string)args[0]!);
            case "ICommandService.ExecuteCommand": return Task.FromResult(true);
            case "IPresetsService.GetPresetsWithSoundControls": return Presets.ToArray();
            case "IPresetsService.ExecuteSoundControls": return Task.FromResult(ValsaNia.Contracts.Features.Presets.PresetExecutionResult.Success);
            // Records the feature and returns its activation task for the plug-in to await.
            case "IFeatureManager.Onboard": Features.Add((IFeature)args[0]!); return ((IFeature)args[0]!).ActivateAsync();
            case "IFeatureManager.GetAllActiveFeatures": return Features.ToArray();
            // Each registration replaces the previous view.
            case "IFeatureViewRegistry`1.Register": View = (IFeatureView<Control>)args[0]!; return null;
        }
        // Calls without a case get a default: a completed Task, a completed Task<T>, an empty
        // array, a default struct, or null.
        var returns = method.ReturnType;
        if (returns == typeof(Task)) return Task.CompletedTask;
        if (returns.IsGenericType && returns.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(returns.GetGenericArguments()[0]).Invoke(null, [null]);
        if (returns.IsArray) return Array.CreateInstance(returns.GetElementType()!, 0);
        // void and reference types give null.
        return returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
    }

    public async ValueTask DisposeAsync()
    {
        // Only components that implement IDisposable are disposed, and this happens before the
        // players stop.
        foreach (var component in Components) (component as IDisposable)?.Dispose();
        foreach (var player in _players) await player.DisposeAsync();
    }
}
