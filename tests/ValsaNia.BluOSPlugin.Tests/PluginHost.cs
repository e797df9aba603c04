/*
 * Loads the plug-in into its own service provider and answers for the host. The host registers
 * itself under every ValsaNia interface it implements, so the plug-in's calls land in the lists
 * and members below. LoadAsync has the plug-in add its services, adds null loggers and the host,
 * builds the provider, then calls RegisterFeatures and InitializeAsync in that order, with Onboard
 * storing the feature on the way. Tests then start players, connect components through the
 * feature's discovery service and read capabilities from the providers the plug-in registered;
 * DisposeAsync disposes components before players.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using BluOSPlayer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.BluOSPlugin.Features.BluOSSupport;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.BluOSPlugin.Tests;

/// <summary>
/// Loads the plug-in the way the plug-in manager does (ConfigureServices, RegisterFeatures,
/// InitializeAsync on the plug-in's own provider) and plays the host's forwarded services.
/// </summary>
internal sealed class PluginHost : INotificationService, ICommandService, IGeneralUserSettings, IAudioComponentManager, IAudioComponentRegistry,
    IFavoriteDevicesService, IFeatureManager, IAudioComponentCapabilitiesResolver, IEcosystemRegistry, IAsyncDisposable
{
    /// <summary>
    /// Every started player is kept here so DisposeAsync can stop it.
    /// </summary>
    private readonly List<PlayerServer> _players = [];
    /// <summary>
    /// Filled by Register(IProvideAudioComponentCapabilities); Capability and GetCapabilitiesFor
    /// ask every provider in list order.
    /// </summary>
    private readonly List<IProvideAudioComponentCapabilities> _capabilityProviders = [];
    private readonly List<FavoriteDevice> _favorites = [];
    public List<INotification> Notifications { get; } = [];
    public List<AudioComponentRegistration> Registrations { get; } = [];
    public List<IAudioComponent> Components { get; } = [];
    public List<EcosystemInfo> Ecosystems { get; } = [];
    /// <summary>
    /// Null until Onboard runs, and each Onboard call replaces it, so Discovery and
    /// GetAllActiveFeatures see only the last feature onboarded.
    /// </summary>
    public IFeature Feature { get; private set; } = null!;

    public static async Task<PluginHost> LoadAsync()
    {
        var host = new PluginHost();
        IPlugin plugin = new Infrastructure.Plugin.BluOSPlugin();
        var services = new ServiceCollection();
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        // The open generic mapping makes any ILogger<T> resolve to a NullLogger<T>, so logging
        // output is dropped.
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // Every ValsaNia interface of this class resolves to this one instance, and the namespace
        // check leaves IAsyncDisposable out. These registrations come after the plug-in's own, and
        // Microsoft dependency injection resolves a single service to its last registration.
        foreach (var contract in typeof(PluginHost).GetInterfaces().Where(type => type.Namespace!.StartsWith("ValsaNia.", StringComparison.Ordinal)))
            services.AddSingleton(contract, host);
        var provider = services.BuildServiceProvider();
        // The host is passed as the feature manager, so Onboard sets Feature and activates it
        // before InitializeAsync runs.
        await plugin.RegisterFeatures(provider, host);
        await plugin.InitializeAsync(provider);
        return host;
    }

    /// <summary>
    /// Throws unless the feature offers exactly one discovery service and that service is a manual
    /// one.
    /// </summary>
    public IManualAudioComponentDiscoveryService Discovery =>
        (IManualAudioComponentDiscoveryService)((IProvideDiscoveryServices)Feature).GetAllAudioComponentDiscoveryServices().Single();

    public PlayerServer StartPlayer(string mac = "90:56:82:00:00:01")
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so PlayerServer
        // can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Naming by port keeps players apart: port 50123 gives the name Player 50123.
        var player = PlayerServer.Start(port, $"Player {port}", mac);
        _players.Add(player);
        return player;
    }

    /// <summary>Identifies the player by address, as Add device does, and connects a component for it.</summary>
    public async Task<BluOSAudioComponent> ConnectAsync(PlayerServer player)
    {
        var registration = await Discovery.FindByAddressAsync($"127.0.0.1:{player.Port}", CancellationToken.None);
        var component = (BluOSAudioComponent)registration!.Provider.CreateFrom(registration);
        // Added before connecting, so DisposeAsync disposes it even when StartConnecting or the
        // assertion below fails.
        Components.Add(component);
        await component.StartConnecting(CancellationToken.None);
        // The component must already be Connected when StartConnecting's task completes; no
        // waiting is done here.
        Assert.Equal(AudioComponentStatus.Connected, component.Status);
        return component;
    }

    /// <summary>
    /// Gathers every provider's capabilities for the component and keeps those of type T. It
    /// returns the first whose ComponentType equals type, or the first of any type when type is
    /// null; First throws when none match.
    /// </summary>
    public T Capability<T>(IAudioComponent component, AudioComponentType? type = null) where T : class, ICapability =>
        _capabilityProviders.SelectMany(p => p.GetCapabilitiesFor(component)).OfType<T>().First(c => type is null || c.ComponentType == type);

    public static async Task Eventually(Func<Task<bool>> condition)
    {
        // Up to 50 checks 100 ms apart, about 5 seconds; the assertion evaluates the condition
        // once more, so a late true still passes.
        for (var i = 0; i < 50 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition());
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var component in Components)
            component.Dispose();
        foreach (var player in _players)
            await player.DisposeAsync();
    }

    public void AddFavorite(FavoriteDevice favorite)
    {
        // The list is updated before the event fires, so a handler calling GetFavoriteDevices sees
        // the new device.
        _favorites.Add(favorite);
        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    // The host services the plug-in uses.
    public void RegisterListener(INotificationListner listener, bool distpatchOnMainThread = false) { }
    public void UnregisterListener(INotificationListner listener) { }
    public Task Notify(INotification notification)
    {
        lock (Notifications) Notifications.Add(notification);
        return Task.CompletedTask;
    }
    public Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand => Task.FromResult(true);
    public Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand => Task.FromResult(true);
    public Task<bool> ExecuteCommand(string commandId) => Task.FromResult(true);
    public Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source) => Task.FromResult(true);
    public bool ExtendedLoggingEnabled => true;
    public ThemeMode Theme { get; set; }
    public Task<IAudioComponent?> AcquireAsync(AudioComponentRegistration registration, string acquiredBy) => throw new NotSupportedException();
    public void Release(string registrationId, string acquiredBy = null!) { }
    public Task<bool> UpdateNetworkAddressAsync(string registrationId, string hostName, bool restartConnection) => Task.FromResult(false);
    /// <summary>
    /// Components connected through ConnectAsync count as the active ones; a copy of the list is
    /// returned.
    /// </summary>
    public IAudioComponent[]? ActiveComponents => Components.ToArray();
    public AudioComponentManagerState[] State => [];
    public void Initialize() { }
    public void Register(AudioComponentRegistration registration) => Registrations.Add(registration);
    public void Unregister(string registrationId) => Registrations.RemoveAll(r => r.Id == registrationId);
    /// <summary>
    /// The componentTypes filter is not applied: every registration is returned.
    /// </summary>
    public AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes) => Registrations.ToArray();
    public AudioComponentRegistration? FindRegistrationById(string registrationId) => Registrations.FirstOrDefault(r => r.Id == registrationId);
    public event EventHandler? FavoriteDevicesChanged;
    public FavoriteDevice[] GetFavoriteDevices() => _favorites.ToArray();
    public Task AddFavoriteDevice(FavoriteDevice device) { AddFavorite(device); return Task.CompletedTask; }
    public Task ReplaceFavoriteDevice(string previousId, FavoriteDevice replacement) => throw new NotSupportedException();
    public void UpdateFavoriteDevice(FavoriteDevice device) { }
    public Task RemoveFavoriteDevice(string id) => throw new NotSupportedException();
    /// <summary>
    /// Returns the activation task, so a plug-in awaiting Onboard waits for ActivateAsync.
    /// </summary>
    public Task Onboard(IFeature feature)
    {
        Feature = feature;
        return feature.ActivateAsync();
    }
    public Task Remove(IFeature feature) => feature.DeactivateAsync();
    public IFeature[] GetAllActiveFeatures() => [Feature];
    /// <summary>
    /// Goes through Capability with no type filter, so a missing capability throws rather than
    /// returning null.
    /// </summary>
    public TCapability? GetCapability<TCapability>(IAudioComponent component) where TCapability : class, ICapability => Capability<TCapability>(component);
    public ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent) => _capabilityProviders.SelectMany(p => p.GetCapabilitiesFor(audioComponent)).ToArray();
    public void Register(IProvideAudioComponentCapabilities capabilitiesProvider) => _capabilityProviders.Add(capabilitiesProvider);
    public void Register(EcosystemInfo ecosystem) => Ecosystems.Add(ecosystem);
    /// <summary>
    /// Picks the first ecosystem whose BrandKeywords contain the brand, ignoring case; First throws
    /// when none does.
    /// </summary>
    public EcosystemInfo ResolveByBrand(string brand) => Ecosystems.First(e => e.BrandKeywords.Contains(brand, StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the list itself, so ecosystems registered later show through.
    /// </summary>
    public IReadOnlyList<EcosystemInfo> GetAll() => Ecosystems;
}
