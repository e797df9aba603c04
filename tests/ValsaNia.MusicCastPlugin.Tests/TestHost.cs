/*
 * Loads the plug-in through its manifest check, ConfigureServices, RegisterFeatures and
 * InitializeAsync, with this one object acting as every host service the plug-in asks for. It
 * records what the plug-in hands back in public queues and lists that the tests inspect.
 * LoadPluginAsync must run first. It registers this instance under its own interfaces next to the
 * plug-in's services, and the plug-in's Onboard call then lands in Features and activates the
 * feature. Notifications and log lines are kept in concurrent queues, so background writes can
 * interleave with WaitFor's polling reads. Registrations, favorites, capability providers and
 * ecosystems are kept in lists, and most other members answer with fixed empty or successful
 * values.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Network;
using ValsaNia.Contracts.Infrastructure.Network.Discovery;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.MusicCastPlugin.Tests;

/// <summary>The application side the plug-in talks to: records what it is given.</summary>
internal sealed class TestHost : INotificationService, ICommandService, ILoggerFactory, ILogger, IAudioComponentManager,
    IUserSettings, IAudioComponentRegistry, IFavoriteDevicesService, IFeatureManager, IAudioComponentCapabilitiesResolver,
    IEcosystemRegistry, INetworkService, ISsdpDiscoveryService
{
    /// <summary>
    /// Filled by Notify and scanned by WaitFor. Entries are never removed, so an old match still
    /// satisfies a later wait.
    /// </summary>
    public ConcurrentQueue<INotification> Notifications { get; } = new();
    /// <summary>
    /// Every log entry from every category, formatted by Log as "Level: message".
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();
    /// <summary>
    /// Onboard appends here and Remove deletes. LoadPluginAsync expects exactly one entry once
    /// initialisation is done.
    /// </summary>
    public List<IFeature> Features { get; } = [];
    public List<AudioComponentRegistration> Registrations { get; } = [];
    public List<FavoriteDevice> Favorites { get; } = [];
    public List<IAudioComponent> Components { get; } = [];
    /// <summary>
    /// Null until LoadPluginAsync builds the container.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Loads the plug-in the way PluginManager does for the Mac program: manifest check, services for the
    /// platform, features, initialisation.
    /// </summary>
    public async Task<IProvideAudioComponents> LoadPluginAsync()
    {
        // Read from the test output directory. Property names are matched case-insensitively and
        // the platform enum is read from its name, such as "Mac".
        var manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.manifest.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter<ApplicationPlatform>() } })!;
        IPlugin plugin = new MusicCastPlugin.Infrastructure.MusicCastPlugin();
        // Failing any one of the three checks throws before any service is built, so a test cannot
        // run against a plug-in the loader would leave out.
        if (!manifest.Enabled || !manifest.SupportedPlatforms.Contains(ApplicationPlatform.Mac) || !plugin.SupportsPlatform(ApplicationPlatform.Mac))
            throw new InvalidOperationException("PluginManager would skip the MusicCast plug-in.");
        var services = new ServiceCollection();
        // The plug-in's registrations come first. The host registrations added below come later,
        // and a single-service lookup in Microsoft.Extensions.DependencyInjection returns the last
        // registration, so the host wins any overlap.
        plugin.ConfigureServices(services, ApplicationPlatform.Mac);
        // Each non-generic interface this class implements, other than IDisposable, resolves to
        // this same instance.
        foreach (var type in GetType().GetInterfaces().Where(i => !i.IsGenericType && i != typeof(IDisposable)))
            services.AddSingleton(type, this);
        Services = services.BuildServiceProvider();
        // This host is passed as the feature manager, so the plug-in's Onboard call adds the
        // feature to Features and awaits its ActivateAsync.
        await plugin.RegisterFeatures(Services, this);
        await plugin.InitializeAsync(Services);
        // Single throws if no feature or more than one was onboarded. The cast throws if the
        // feature does not provide audio components.
        return (IProvideAudioComponents)Features.Single();
    }

    /// <summary>
    /// Polls the notification queue up to 100 times, 50 ms apart, which is about five seconds. It
    /// returns the first notification of type T that satisfies match, and throws TimeoutException
    /// otherwise.
    /// </summary>
    public async Task<T> WaitFor<T>(Func<T, bool> match) where T : INotification
    {
        // The delay sits in the loop's iterator, so the first check runs at once and each later
        // check waits 50 ms.
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            if (Notifications.OfType<T>().FirstOrDefault(match) is { } found)
                return found;
        throw new TimeoutException($"No {typeof(T).Name} arrived.");
    }

    public static int FreePort()
    {
        // Port 0 makes the operating system pick an unused loopback port. The listener is disposed
        // on return, so only the number is kept.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public Task Notify(INotification notification) { Notifications.Enqueue(notification); return Task.CompletedTask; }
    public void RegisterListener(INotificationListner listener, bool distpatchOnMainThread = false) { }
    public void UnregisterListener(INotificationListner listener) { }
    public Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand => Task.FromResult(true);
    public Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand => Task.FromResult(true);
    public Task<bool> ExecuteCommand(string commandId) => Task.FromResult(true);
    public Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source) => Task.FromResult(true);
    /// <summary>
    /// Every category gets this same object, so all plug-in logging ends up in Lines.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public void AddProvider(ILoggerProvider provider) { }
    /// <summary>
    /// Disposes only the components a test placed in Components.
    /// </summary>
    public void Dispose() { foreach (var component in Components) component.Dispose(); }
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Always true, so every level, including Trace, is recorded.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public Task<IAudioComponent?> AcquireAsync(AudioComponentRegistration registration, string acquiredBy) => throw new NotSupportedException();
    public void Release(string registrationId, string acquiredBy = null) { }
    public Task<bool> UpdateNetworkAddressAsync(string registrationId, string hostName, bool restartConnection) => Task.FromResult(false);
    /// <summary>
    /// A fresh array copy of Components on each read.
    /// </summary>
    public IAudioComponent[]? ActiveComponents => [.. Components];
    public AudioComponentManagerState[] State => [];
    public event UserSettingChangedEvent OnUserSettingChanged;
    public string GetValue(string path, string name) => "";
    public string GetValue(string name) => "";
    public void SetValue(string path, string name, string value) { }
    public void SetValue(string name, string value) { }
    public string[] GetKeys(string path) => [];
    public void DeleteKey(string path, string name) { }
    public void Initialize() { }
    public void Register(AudioComponentRegistration registration) => Registrations.Add(registration);
    /// <summary>
    /// Removes every registration with that Id, duplicates included.
    /// </summary>
    public void Unregister(string registrationId) => Registrations.RemoveAll(r => r.Id == registrationId);
    /// <summary>
    /// The componentTypes filter is ignored, and every registration is returned.
    /// </summary>
    public AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes) => [.. Registrations];
    public AudioComponentRegistration? FindRegistrationById(string registrationId) => Registrations.FirstOrDefault(r => r.Id == registrationId);
    public event EventHandler FavoriteDevicesChanged;
    public FavoriteDevice[] GetFavoriteDevices() => [.. Favorites];
    /// <summary>
    /// FavoriteDevicesChanged is raised after each add and each remove, even when RemoveAll found
    /// nothing.
    /// </summary>
    public Task AddFavoriteDevice(FavoriteDevice device) { Favorites.Add(device); FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task ReplaceFavoriteDevice(string previousId, FavoriteDevice replacement) => throw new NotSupportedException();
    public void UpdateFavoriteDevice(FavoriteDevice device) { }
    public Task RemoveFavoriteDevice(string id) { Favorites.RemoveAll(f => f.Id == id); FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task Onboard(IFeature feature) { Features.Add(feature); return feature.ActivateAsync(); }
    public Task Remove(IFeature feature) { Features.Remove(feature); return Task.CompletedTask; }
    public IFeature[] GetAllActiveFeatures() => [.. Features];
    public List<IProvideAudioComponentCapabilities> CapabilityProviders { get; } = [];
    /// <summary>
    /// Takes the first capability of that type from the merged list of all providers.
    /// </summary>
    public TCapability? GetCapability<TCapability>(IAudioComponent component) where TCapability : class, ICapability =>
        GetCapabilitiesFor(component)?.FindCapability<TCapability>();
    /// <summary>
    /// Merges the answers of every registered provider in registration order, and treats a null
    /// answer as empty. The result is never null but may be empty.
    /// </summary>
    public ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent) =>
        [.. CapabilityProviders.SelectMany(p => p.GetCapabilitiesFor(audioComponent) ?? [])];
    public void Register(IProvideAudioComponentCapabilities capabilitiesProvider) => CapabilityProviders.Add(capabilitiesProvider);
    public List<EcosystemInfo> Ecosystems { get; } = [];
    public void Register(EcosystemInfo ecosystem) => Ecosystems.Add(ecosystem);
    /// <summary>
    /// Lower-cases the brand before the lookup. First throws InvalidOperationException when no
    /// ecosystem's BrandKeywords contains it.
    /// </summary>
    public EcosystemInfo ResolveByBrand(string brand) => Ecosystems.First(e => e.BrandKeywords.Contains(brand.ToLowerInvariant()));
    public IReadOnlyList<EcosystemInfo> GetAll() => Ecosystems;
    /// <summary>
    /// Network lookups answer empty: no MAC address and no SSDP responses.
    /// </summary>
    public Task<string> DetectMacAddressAsync(string hostNameOrIpAddress) => Task.FromResult("");
    public Task<IReadOnlyList<SsdpResponse>> SearchAsync(SsdpSearchRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SsdpResponse>>([]);
}
