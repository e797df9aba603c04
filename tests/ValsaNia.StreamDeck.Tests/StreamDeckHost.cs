/*
 * Acts as every host service the plug-in uses, with this one object registered under each of its
 * ValsaNia interfaces. A TestAmplifier is the only active component. StartAsync writes the port,
 * and optionally the enabled flag, into the settings dictionary before building services, so both
 * are in place before RegisterFeatures and InitializeAsync run. Onboard keeps the feature and
 * activates it, and DisposeAsync deactivates it. StreamDeckClient connects to that port over a
 * WebSocket and exchanges JSON messages matched by id. Commands and presets run with a source are
 * logged in Executed, while the amplifier logs player calls and keeps volume, mute, input and
 * Dirac state for the tests to read.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.StreamDeckPlugin.Infrastructure;
using ValsaNia.StreamDeckPlugin.Services;

namespace ValsaNia.StreamDeck.Tests;

/// <summary>
/// Loads the plug-in as the plug-in manager does and plays the program's forwarded services, with
/// one connected amplifier that the program controls.
/// </summary>
internal sealed class StreamDeckHost : INotificationService, ICommandService, IUserSettings, IAudioComponentManager,
    IAudioComponentRegistry, IAudioComponentCapabilitiesResolver, IControlledAudioComponentResolver,
    ISafeVolumeAdjustmentService, ISoundControlCommandFactory, IPresetsService, IFeatureManager, IAsyncDisposable
{
    /// <summary>
    /// Keyed by setting name alone. Every path argument is ignored.
    /// </summary>
    private readonly Dictionary<string, string> _settings = [];
    /// <summary>
    /// Set by Onboard. GetAllActiveFeatures and DisposeAsync read it.
    /// </summary>
    private IFeature _feature = null!;
    public TestAmplifier Amplifier { get; } = new();
    /// <summary>Commands and presets run, by id, with the source.</summary>
    public List<string> Executed { get; } = [];
    public IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// Picked once when the host is constructed and written into the settings by StartAsync.
    /// </summary>
    public int Port { get; } = FreePort();

    public static async Task<StreamDeckHost> StartAsync(string? enabledSetting = null)
    {
        var host = new StreamDeckHost();
        // When null, the enabled key stays absent, and GetValue returns null for it.
        if (enabledSetting is not null)
            host._settings[StreamDeckConstants.EnabledSettingKey] = enabledSetting;
        host._settings[StreamDeckConstants.PortSettingKey] = host.Port.ToString();
        IPlugin plugin = new StreamDeckPlugin.Infrastructure.StreamDeckPlugin();
        var services = new ServiceCollection();
        plugin.ConfigureServices(services, ApplicationPlatform.Windows);
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // Only interfaces whose namespace starts with "ValsaNia." are registered, which leaves out
        // IAsyncDisposable. Each of them resolves to this host.
        foreach (var contract in typeof(StreamDeckHost).GetInterfaces().Where(t => t.Namespace!.StartsWith("ValsaNia.", StringComparison.Ordinal)))
            services.AddSingleton(contract, host);
        host.Services = services.BuildServiceProvider();
        await plugin.RegisterFeatures(host.Services, host);
        await plugin.InitializeAsync(host.Services);
        return host;
    }

    /// <summary>
    /// Throws when the container has no registration for T.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task<StreamDeckClient> ConnectAsync(string pluginVersion = "1.2.0")
    {
        var client = new StreamDeckClient();
        // The plug-in version travels in the query string, defaulting to "1.2.0".
        await client.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/?pluginVersion={pluginVersion}"), CancellationToken.None);
        return client;
    }

    public static int FreePort()
    {
        // Port 0 makes the operating system choose an unused loopback port. The listener is
        // stopped at once, and only the number is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync() => await _feature.DeactivateAsync();

    // The program's services the plug-in uses.
    public Task Onboard(IFeature feature) { _feature = feature; return feature.ActivateAsync(); }
    /// <summary>
    /// Deactivates the feature but keeps it in _feature.
    /// </summary>
    public Task Remove(IFeature feature) => feature.DeactivateAsync();
    /// <summary>
    /// Returns an array holding the stored feature, and does so even before any feature was
    /// onboarded.
    /// </summary>
    public IFeature[] GetAllActiveFeatures() => [_feature];
    public void RegisterListener(INotificationListner listener, bool distpatchOnMainThread = false) { }
    public void UnregisterListener(INotificationListner listener) { }
    public Task Notify(INotification notification) => Task.CompletedTask;
    public Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand => Task.FromResult(true);
    /// <summary>
    /// Only this overload records a command, as "{Id} {source}". The other overloads succeed
    /// without recording anything.
    /// </summary>
    public Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand { Executed.Add($"{command.Id} {source}"); return Task.FromResult(true); }
    public Task<bool> ExecuteCommand(string commandId) => Task.FromResult(true);
    public Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source) => Task.FromResult(true);
    public event UserSettingChangedEvent? OnUserSettingChanged;
    /// <summary>
    /// The path is ignored, and a missing key gives null.
    /// </summary>
    public string GetValue(string path, string name) => _settings.GetValueOrDefault(name)!;
    public string GetValue(string name) => _settings.GetValueOrDefault(name)!;
    public void SetValue(string path, string name, string value) => SetValue(name, value);
    /// <summary>
    /// OnUserSettingChanged fires on every set, including one that rewrites the same value.
    /// </summary>
    public void SetValue(string name, string value) { _settings[name] = value; OnUserSettingChanged?.Invoke(name, value); }
    public string[] GetKeys(string path) => [];
    /// <summary>
    /// Deleting a key does not raise OnUserSettingChanged.
    /// </summary>
    public void DeleteKey(string path, string name) => _settings.Remove(name);
    public Task<IAudioComponent?> AcquireAsync(AudioComponentRegistration registration, string acquiredBy) => throw new NotSupportedException();
    public void Release(string registrationId, string acquiredBy = null!) { }
    public Task<bool> UpdateNetworkAddressAsync(string registrationId, string hostName, bool restartConnection) => Task.FromResult(false);
    /// <summary>
    /// A new one-element array on each read.
    /// </summary>
    public IAudioComponent[]? ActiveComponents => [Amplifier];
    public AudioComponentManagerState[] State => [];
    public void Initialize() { }
    public void Register(AudioComponentRegistration registration) { }
    public void Unregister(string registrationId) { }
    public AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes) => [];
    public AudioComponentRegistration? FindRegistrationById(string registrationId) => null;
    /// <summary>
    /// Capabilities are found by casting the component itself. TestAmplifier implements them, so it
    /// returns itself, or null for an interface it lacks.
    /// </summary>
    public TCapability? GetCapability<TCapability>(IAudioComponent component) where TCapability : class, ICapability => component as TCapability;
    /// <summary>
    /// The whole component is offered as its single capability.
    /// </summary>
    public ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent) => audioComponent is ICapability c ? [c] : null;
    public void Register(IProvideAudioComponentCapabilities capabilitiesProvider) { }
    public IAudioComponent FindControlledAudioComponent(AudioComponentType componentType) =>
        componentType == AudioComponentType.Amplifier ? Amplifier : null!;
    /// <summary>
    /// Passes the delta straight to the amplifier with no maximum, and always reports Applied.
    /// </summary>
    public async Task<VolumeAdjustmentResult> AdjustVolumeDb(IAudioComponent audioComponent, double deltaDb)
    {
        await ((IVolumeControlCapability)audioComponent).AdjustVolumeDb(deltaDb, null);
        return new VolumeAdjustmentResult(VolumeAdjustmentOutcome.Applied, deltaDb);
    }
    public async Task<VolumeAdjustmentResult> SetVolumeDb(IAudioComponent audioComponent, double db)
    {
        var volume = (IVolumeControlCapability)audioComponent;
        // The delta is the target minus the current level. From -40 dB, a target of -30 gives a
        // step of 10. The result's RequestedDb is then set to the absolute target, -30.
        return await AdjustVolumeDb(audioComponent, db - (await volume.GetVolume()).Decibel) with { RequestedDb = db };
    }
    /// <summary>
    /// The command id encodes the component id, type, control id and value. Bass set to 3 on the
    /// amplifier gives "amp-1/Amplifier/bass=3", which Executed records when the command runs with
    /// a source.
    /// </summary>
    public ICommand CreateSetValueCommand(IAudioComponent component, AudioComponentType componentType, string controlId, double value, CancellationToken cancellationToken = default) => new SoundCommand($"{component.Id}/{componentType}/{controlId}={value}");
    public ICommand CreateSetChoiceCommand(IAudioComponent component, AudioComponentType componentType, string controlId, string optionId, CancellationToken cancellationToken = default, bool requireActiveTarget = false) => throw new NotSupportedException();
    public ICommand CreateAdjustValueCommand(IAudioComponent component, AudioComponentType componentType, string controlId, int steps, bool requireActiveTarget = false) => throw new NotSupportedException();
    public ICommand CreateToggleCommand(IAudioComponent component, AudioComponentType componentType, string controlId, bool requireActiveTarget = false) => throw new NotSupportedException();
    public event EventHandler? PresetsChanged;
    /// <summary>
    /// A single preset with id "evening" and no steps.
    /// </summary>
    public Preset[] GetPresets() => [new Preset("evening", "Evening", [])];
    public Preset[] GetPresetsWithSoundControls() => [];
    public void AddPreset(Preset preset) { }
    public void UpdatePreset(Preset preset) { }
    public void RemovePreset(string id) { }
    /// <summary>
    /// Records only the preset id, with no source.
    /// </summary>
    public Task<PresetExecutionResult> ExecutePreset(Preset preset) { Executed.Add(preset.Id); return Task.FromResult(PresetExecutionResult.Success); }
    public Task<PresetExecutionResult> ExecuteSoundControls(Preset preset) => Task.FromResult(PresetExecutionResult.Success);
    /// <summary>
    /// DisplayName repeats the Id.
    /// </summary>
    private sealed record SoundCommand(string Id) : ICommand { public string DisplayName => Id; }
}

/// <summary>A connected amplifier with a volume in decibels and a mute switch, a player, inputs, Dirac profiles and a bass control.</summary>
internal sealed class TestAmplifier : IAudioComponent, IVolumeControlCapability, IPlaybackControlCapability,
    IInputSelectionCapability, IDiracProfileCapability, ISoundControlCapability
{
    /// <summary>
    /// Names of the player calls, in call order.
    /// </summary>
    public List<string> Calls { get; } = [];
    public string InputId { get; private set; } = "cd";
    public string ActiveDirac { get; private set; } = "flat";
    private Task Call(string name) { Calls.Add(name); return Task.CompletedTask; }
    public Task Play() => Call("play");
    public Task Pause() => Call("pause");
    public Task Stop() => Call("stop");
    public Task NextTrack() => Call("next");
    public Task PreviousTrack() => Call("previous");
    /// <summary>
    /// Two inputs, with ids "cd" and "tv".
    /// </summary>
    public Task<AmpSource[]> GetInputSources() => Task.FromResult<AmpSource[]>([new("cd", "CD", null), new("tv", "TV", null)]);
    public Task<string> GetActiveInputSourceId() => Task.FromResult(InputId);
    public Task<OperationResult> SetActiveInputSourceById(string inputId) { InputId = inputId; return Task.FromResult(OperationResult.Success()); }
    /// <summary>
    /// Built on each call, and the third value is true only for the entry whose value equals
    /// ActiveDirac. After SelectProfile("movie"), the Movie entry is the active one.
    /// </summary>
    public Task<IReadOnlyList<DiracProfile>> GetProfiles() =>
        Task.FromResult<IReadOnlyList<DiracProfile>>([new("Flat", "flat", ActiveDirac == "flat"), new("Movie", "movie", ActiveDirac == "movie")]);
    /// <summary>
    /// Any value is accepted and stored without checking it against the listed profiles.
    /// </summary>
    public Task<OperationResult> SelectProfile(string profileValue) { ActiveDirac = profileValue; return Task.FromResult(OperationResult.Success()); }
    public Task<IReadOnlyList<SoundControl>> GetSoundControls(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SoundControl>>([new("bass", "Bass", SoundControlKind.Range, 2, -6, 6, CommonType: SoundControlCommonType.Bass)]);
    public Task SetSoundControlValue(string controlId, double value, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Starts at -40 dB. AdjustVolumeDb changes it without bounding it to MinDecibel or MaxDecibel.
    /// </summary>
    public double Decibel { get; private set; } = -40;
    public bool IsMuted { get; private set; }
    public string Id => "amp-1";
    public string AudioComponentId => Id;
    public AudioComponentType ComponentType => AudioComponentType.Amplifier;
    public string Brand => "Test";
    public string Model => "Amp";
    public AudioComponentStatus Status => AudioComponentStatus.Connected;
    public bool HasSettings => false;
    public Task StartConnecting(CancellationToken token) => Task.CompletedTask;
    public Task ShowSettings() => Task.CompletedTask;
    public void Dispose() { }
    public double MinDecibel => -80;
    public double MaxDecibel => 0;
    public Task<double> GetMinimumVolumeStepDb() => Task.FromResult(0.5);
    public Task<Volume> GetVolume() => Task.FromResult(new Volume(Decibel, IsMuted));
    /// <summary>
    /// The returned level is cast to int, which truncates toward zero. From -40, a step of 0.5
    /// gives -39.5, reported as -39.
    /// </summary>
    public Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb) { Decibel += deltaDb; return Task.FromResult<int?>((int)Decibel); }
    public Task ToggleMute() { IsMuted = !IsMuted; return Task.CompletedTask; }
}

/// <summary>Plays the Stream Deck software's plug-in: sends requests and reads replies by type.</summary>
internal sealed class StreamDeckClient : IDisposable
{
    public ClientWebSocket Socket { get; } = new();

    /// <summary>
    /// Serialises a message with type, id, apiVersion 1 and payload. It then discards incoming
    /// messages, including those without an id, until one carries the same id. Each read gives up
    /// after five seconds and throws.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string type, object? payload = null, string id = "r1")
    {
        var json = JsonSerializer.Serialize(new { type, id, apiVersion = 1, payload });
        await Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        while (true)
        {
            var reply = await ReceiveAsync();
            if (reply.TryGetProperty("id", out var replyId) && replyId.GetString() == id)
                return reply;
        }
    }

    public async Task<JsonElement> ReceiveAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // A single receive into a 65536-byte buffer, and only the bytes actually received are
        // parsed.
        var buffer = new byte[65536];
        var result = await Socket.ReceiveAsync(buffer, timeout.Token);
        // Clone returns an element that no longer depends on the parsed document.
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone();
    }

    public void Dispose() => Socket.Dispose();
}
