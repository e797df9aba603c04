/*
 * Builds the core's service container for tests. It uses in-memory settings, secrets, trial
 * shadows and platform services, a settable clock, and a licence server that counts requests.
 * TestHost owns the container: tests read services through Get, move time through Clock and check
 * server traffic through LicenseServer, and an optional callback adds registrations last.
 * TestEcosystem and TestDevice are device doubles. The ecosystem stores devices by id and returns
 * each one as its own capability set, and each device records every command it gets as a line of
 * text.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Presentation;
using ValsaNia.Core;
using ValsaNia.Features.ErrorHandling.Services;
using ValsaNia.Features.FavoriteDevices.Services;
using ValsaNia.Features.LicenseManagement.Infrastructure;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using ValsaNia.Features.Telemetry;
using ValsaNia.Stubs.LicenseServer;

namespace ValsaNia.Features.Tests;

/// <summary>
/// The core as the desktop program joins it (CoreServices, AddLicenseManagement,
/// AddAudioComponentControls), over in-memory settings and secrets, a test
/// clock and the refusing licence server.
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// Time moves only when a test sets Now, and the container's TimeProvider is this same object.
    /// </summary>
    public TestClock Clock { get; } = new();
    public MemorySettings Settings { get; } = new();
    /// <summary>
    /// Its RequestCount lets a test prove whether a key reached the server.
    /// </summary>
    public RefusingLicenseServer LicenseServer { get; } = new();
    public ServiceProvider Services { get; }

    /// <summary>
    /// The configure callback runs after every default registration; the container resolves the
    /// last registration of a service, so callers can replace any double here.
    /// </summary>
    public TestHost(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<TimeProvider>(Clock);
        services.AddCoreServices();
        services.AddSingleton<IUserSettings>(Settings);
        services.AddSingletonWithPluginForwarding<ISecretService>(new MemorySecrets());
        // One TestPlatform object is registered for three services, so the dispatcher, the
        // exception handler and the general settings are the same instance.
        var platform = new TestPlatform();
        services.AddSingleton<IDispatcherService>(platform);
        services.AddSingleton<IGlobalExceptionHandler>(platform);
        services.AddSingleton<IGeneralUserSettings>(platform);
        services.AddSingleton<IUsageTelemetry, UsageTelemetry>();
        services.AddSingleton<IOperationFailureTracker, OperationFailureTracker>();
        services.AddSingletonWithPluginForwarding<IFavoriteDevicesService, FavoriteDevicesService>();
        // Added before AddLicenseManagement, as the desktop does with its override, so the licence
        // server is this stand-in.
        services.AddSingleton(sp => new LemonSqueezy(sp.GetRequiredService<ISecretService>(),
            sp.GetServices<LicenseType>(), new HttpClient(LicenseServer)));
        // Each factory call returns a new MemoryShadow, so the two shadow stores never share
        // state.
        services.AddLicenseManagement(_ => new LicenseManagementOptions("1.0.0"),
            _ => new MemoryShadow(), _ => new MemoryShadow());
        services.AddAudioComponentControls();
        configure?.Invoke(services);
        // ValidateOnBuild makes the container check every registration when it is built, so a
        // missing dependency fails in this constructor rather than at first use.
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    /// <summary>
    /// Throws when the service is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Disposing the provider disposes the disposable services it created itself.
    /// </summary>
    public void Dispose() => Services.Dispose();
}

internal sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Every read returns Now, so two reads with no change in between are equal.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}

internal sealed class TestPlatform : IDispatcherService, IGlobalExceptionHandler, IGeneralUserSettings
{
    /// <summary>
    /// Dispatcher calls run inline on the caller's thread, so UI work completes before the call
    /// returns.
    /// </summary>
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> asyncAction) => asyncAction();
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => asyncFunc();
    /// <summary>
    /// Rethrows instead of handling, so any exception reported to the global handler fails the
    /// test; the method never returns.
    /// </summary>
    public bool HandleException(Exception exception, bool terminateApplication) => throw exception;
    public bool ExtendedLoggingEnabled => false;
    public ThemeMode Theme { get; set; }
}

/// <summary>Settings as a tree of paths: GetKeys lists the child paths below a path.</summary>
internal sealed class MemorySettings : IUserSettings
{
    /// <summary>
    /// Keys use the normalised path, so a value set under a\b is read back under a/b.
    /// </summary>
    private readonly Dictionary<(string Path, string Name), string> _values = [];
    public event UserSettingChangedEvent? OnUserSettingChanged;
    /// <summary>
    /// An unknown path and name give null.
    /// </summary>
    public string GetValue(string path, string name) => _values.GetValueOrDefault((Normal(path), name))!;
    public string GetValue(string name) => GetValue("", name);
    public void SetValue(string path, string name, string value)
    {
        _values[(Normal(path), name)] = value;
        // The event is raised after every set, even when the value did not change, and it carries
        // the name but not the path.
        OnUserSettingChanged?.Invoke(name, value);
    }
    public void SetValue(string name, string value) => SetValue("", name, value);
    public string[] GetKeys(string path)
    {
        // Lists the first segment below the path. With values at Devices/amp/x and Devices/dac,
        // GetKeys("Devices") returns amp and dac, each once; a value stored at Devices itself is
        // not listed.
        var prefix = Normal(path) + "/";
        return [.. _values.Keys.Where(key => key.Path.StartsWith(prefix, StringComparison.Ordinal))
            .Select(key => key.Path[prefix.Length..].Split('/')[0]).Distinct()];
    }
    public void DeleteKey(string path, string name)
    {
        // Removes the node and everything below it. Deleting Devices/amp removes Devices/amp and
        // Devices/amp/x but not Devices/amplifier, because the prefix check includes the slash.
        // ToArray copies the keys because the dictionary can't change while it is being
        // enumerated.
        var full = Normal(Path.Combine(path, name));
        foreach (var key in _values.Keys.Where(key => key.Path == full || key.Path.StartsWith(full + "/", StringComparison.Ordinal)).ToArray())
            _values.Remove(key);
    }
    private static string Normal(string path) => path.Replace('\\', '/');
}

/// <summary>Stores each secret as JSON, as a real store serialises it.</summary>
internal sealed class MemorySecrets : ISecretService
{
    private readonly Dictionary<string, string> _values = [];
    public void Set<T>(string name, T value)
    {
        // Setting null deletes the secret, so a later Get returns the type's default.
        if (value is null) _values.Remove(name);
        else _values[name] = JsonSerializer.Serialize(value);
    }
    /// <summary>
    /// Each Get deserialises the stored JSON again, so the caller gets a new object rather than the
    /// one it stored; a missing name gives default.
    /// </summary>
    public T Get<T>(string name) => _values.TryGetValue(name, out var json) ? JsonSerializer.Deserialize<T>(json)! : default!;
}

internal sealed class MemoryShadow : ITrialShadow
{
    /// <summary>
    /// Both parts are null until Write, and Clear restores that state.
    /// </summary>
    private (DateTime? EndUtc, DateTime? LastSeenUtc) _value;
    public (DateTime? EndUtc, DateTime? LastSeenUtc) Read() => _value;
    public void Write(DateTime endUtc, DateTime lastSeenUtc) => _value = (endUtc, lastSeenUtc);
    public void Clear() => _value = default;
}

/// <summary>
/// A device ecosystem of test devices: it makes their registrations and components and supplies
/// their capabilities.
/// </summary>
internal sealed class TestEcosystem : IProvideAudioComponents, IProvideAudioComponentCapabilities
{
    public Dictionary<string, TestDevice> Devices { get; } = [];
    public string ProviderId => "test";
    public string DisplayName => "Test devices";
    public Task ActivateAsync() => Task.CompletedTask;
    public Task DeactivateAsync() => Task.CompletedTask;

    /// <summary>
    /// Adding an id that already exists replaces the earlier device. The registration carries only
    /// the given type.
    /// </summary>
    public AudioComponentRegistration Add(string id, AudioComponentType type)
    {
        Devices[id] = new TestDevice(id, type);
        return new Registration(id, this, type);
    }

    /// <summary>
    /// Favourites never become registrations here, so devices come only from Add.
    /// </summary>
    public AudioComponentRegistration? CreateDeviceRegistration(FavoriteDevice favorite) => null;
    /// <summary>
    /// An id that was never added gives null.
    /// </summary>
    public IAudioComponent? CreateFrom(AudioComponentRegistration registration) => Devices.GetValueOrDefault(registration.Id);
    /// <summary>
    /// The device is its own only capability, since it implements the playback, link and
    /// sound-control interfaces; any other component gets null.
    /// </summary>
    public ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent) => audioComponent is TestDevice device ? [device] : null;

    private sealed class Registration(string id, IProvideAudioComponents provider, AudioComponentType type)
        : AudioComponentRegistration(id, provider, "Test", "Device", id, new ImageData(""), [type]);
}

/// <summary>A connected-on-demand device that records what it is asked to do.</summary>
internal sealed class TestDevice(string id, AudioComponentType type)
    : IAudioComponent, IPlaybackControlCapability, IDeviceLinkCapability, ISoundControlCapability
{
    /// <summary>
    /// Entries read like Play, Link amp-2 or Set bass 3, the last from SetSoundControlValue("bass",
    /// 3).
    /// </summary>
    public List<string> Calls { get; } = [];
    public bool Disposed { get; private set; }
    public string Id => id;
    public string AudioComponentId => id;
    public AudioComponentType ComponentType => type;
    public string Brand => "Test";
    public string Model => "Device";
    /// <summary>
    /// Keeps its default until StartConnecting sets Connected.
    /// </summary>
    public AudioComponentStatus Status { get; private set; }
    public bool HasSettings => false;
    public Task StartConnecting(CancellationToken token) { Status = AudioComponentStatus.Connected; return Task.CompletedTask; }
    public Task ShowSettings() => Task.CompletedTask;
    public void Dispose() => Disposed = true;

    public Task Play() => Record("Play");
    public Task Pause() => Record("Pause");
    public Task Stop() => Record("Stop");
    public Task NextTrack() => Record("Next");
    public Task PreviousTrack() => Record("Previous");

    public string LinkTechnologyName => "TestLink";
    /// <summary>
    /// Reading the link state is not supported; only linking and unlinking are recorded.
    /// </summary>
    public Task<DeviceLinkState> GetLinkStateAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public async Task<OperationResult> LinkToAsync(string peerComponentId, CancellationToken cancellationToken = default)
    { await Record("Link " + peerComponentId); return OperationResult.Success(); }
    public async Task<OperationResult> UnlinkFromAsync(string peerComponentId, CancellationToken cancellationToken = default)
    { await Record("Unlink " + peerComponentId); return OperationResult.Success(); }

    /// <summary>
    /// Every call offers the same single range control, bass.
    /// </summary>
    public Task<IReadOnlyList<SoundControl>> GetSoundControls(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SoundControl>>([new SoundControl("bass", "Bass", SoundControlKind.Range, 0, -6, 6, 1)]);
    public Task SetSoundControlValue(string controlId, double value, CancellationToken cancellationToken = default) =>
        Record($"Set {controlId} {value}");

    /// <summary>
    /// Adds under a lock on the list, so concurrent calls add one at a time; the returned task is
    /// already complete.
    /// </summary>
    private Task Record(string call) { lock (Calls) Calls.Add(call); return Task.CompletedTask; }
}
