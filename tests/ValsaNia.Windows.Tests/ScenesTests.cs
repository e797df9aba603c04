/*
 * Runs ScenesService from a service container with in-memory settings and one TestHome that both
 * resolves capabilities and grants entitlements. The test saves a scene, runs its stored action on
 * TestPlayer and checks the scene limit. TestHome hands out its Granted array on every call, so
 * replacing it mid-test changes what ScenesService sees. MemorySettings keeps values keyed by a
 * slash-separated path and a name, and raises OnUserSettingChanged on every SetValue.
 */
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.Scenes.Services;
using ValsaNia.Features.Scenes.StandardSceneActions;
using Xunit;

namespace ValsaNia.Windows.Tests;

/// <summary>
/// The scenes job through ScenesService wired as ScenesServiceRegistration wires it (the service as a singleton, the
/// standard scene actions as ISceneAction) over in-memory settings and one test player. Not here: the registration
/// itself (it scans the program's assembly, whose WPF types cannot load without WPF) and ScenesFeature, the provider
/// ExecuteScene looks actions up through (IProvideSceneActions names UserControl, so no implementation loads here);
/// the saved action is run as ExecuteScene runs it.
/// </summary>
public class ScenesTests
{
    [Fact]
    public async Task SavedSceneRunsItsActionOnTheComponentWithinTheEntitledNumberOfScenes()
    {
        var home = new TestHome();
        var services = new ServiceCollection();
        services.AddSingleton<IUserSettings>(new MemorySettings());
        // The registry and the manager resolve to null, so the scene path tested must not use
        // them.
        services.AddSingleton(_ => (IAudioComponentRegistry)null!);
        services.AddSingleton(_ => (IAudioComponentManager)null!);
        services.AddSingleton<IAudioComponentCapabilitiesResolver>(home);
        services.AddSingleton<IEntitlementService>(home);
        services.AddSingleton<IScenesService, ScenesService>();
        services.AddTransient<ISceneAction, StartPlaybackSceneAction>();
        var provider = services.BuildServiceProvider();
        var scenes = provider.GetRequiredService<IScenesService>();

        // AudioComponentId "player" matches TestPlayer.Id. Order 2 is checked after the round trip
        // through settings.
        var play = new SceneActionSettings { Id = "a1", Type = "StartPlaybackSceneAction", Order = 2 };
        play.Parameters["AudioComponentId"] = "player";
        scenes.AddScene(new Scene("s1", "Evening", [play]));
        // MaxNofScenesEntitlement(1) allows a single scene, so adding a second one throws.
        Assert.Throws<InvalidOperationException>(() => scenes.AddScene(new Scene("s2", "Morning", [])));
        // Updating an id that was never saved adds nothing; the next line still finds exactly one
        // scene.
        scenes.UpdateScene(new Scene("s2", "Morning", []));

        var saved = Assert.Single(scenes.GetScenes());
        var stored = Assert.Single(saved.Actions);
        Assert.Equal(("Evening", 2), (saved.Name, stored.Order));
        // The stored Type, "StartPlaybackSceneAction", is matched against each registered action's
        // Id.
        var action = provider.GetServices<ISceneAction>().Single(a => a.Id == stored.Type);
        // The context holds the saved scene and the player, so the action can find its component
        // among the scene's components.
        await action.Execute(new SceneExecutionContext(saved, [home.Player]), stored);
        Assert.Equal(["Play"], home.Player.Calls);

        // No licence tier grants the scenes entitlement: then no scene is listed.
        home.Granted = [];
        // Granted is read on each call, so emptying it here hides the already saved scene.
        Assert.Empty(scenes.GetScenes());
    }

    private sealed class TestHome : IAudioComponentCapabilitiesResolver, IEntitlementService
    {
        public TestPlayer Player { get; } = new();
        public Entitlement[] Granted { get; set; } = [new MaxNofScenesEntitlement(1)];

        /// <summary>
        /// The component itself is cast to the capability, so TestPlayer acts as its own playback
        /// capability.
        /// </summary>
        public TCapability? GetCapability<TCapability>(IAudioComponent component) where TCapability : class, ICapability => component as TCapability;
        public ICapability[]? GetCapabilitiesFor(IAudioComponent audioComponent) => [(ICapability)audioComponent];
        public void Register(IProvideAudioComponentCapabilities capabilitiesProvider) { }

        public Entitlement[] GetEntitlementsOfCurrentUser() => Granted;
        public bool HasEntitlement<T>() => Granted.OfType<T>().Any();
        /// <summary>
        /// Single throws when the entitlement is missing or granted twice.
        /// </summary>
        public T GetEntitlement<T>() => Granted.OfType<T>().Single();
    }

    private sealed class TestPlayer : IAudioComponent, IPlaybackControlCapability
    {
        public List<string> Calls { get; } = [];
        public string Id => "player";
        public string AudioComponentId => "player";
        public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;
        public string Brand => "Test";
        public string Model => "Player";
        public AudioComponentStatus Status { get; private set; }
        public bool HasSettings => false;
        public Task StartConnecting(CancellationToken token) { Status = AudioComponentStatus.Connected; return Task.CompletedTask; }
        public Task ShowSettings() => Task.CompletedTask;
        public void Dispose() { }
        public Task Play() { Calls.Add("Play"); return Task.CompletedTask; }
        public Task Pause() { Calls.Add("Pause"); return Task.CompletedTask; }
        public Task Stop() { Calls.Add("Stop"); return Task.CompletedTask; }
        public Task NextTrack() { Calls.Add("Next"); return Task.CompletedTask; }
        public Task PreviousTrack() { Calls.Add("Previous"); return Task.CompletedTask; }
    }

    /// <summary>Settings as a tree of paths: GetKeys lists the child names below a path; DeleteKey drops a subtree.</summary>
    private sealed class MemorySettings : IUserSettings
    {
        private readonly Dictionary<(string Path, string Name), string> _values = [];
        public event UserSettingChangedEvent? OnUserSettingChanged;
        /// <summary>
        /// Paths are normalised to forward slashes, so a path built with Path.Combine on Windows
        /// matches one written with '/'.
        /// </summary>
        public string GetValue(string path, string name) => _values.GetValueOrDefault((Normal(path), name))!;
        public string GetValue(string name) => GetValue("", name);
        public void SetValue(string path, string name, string value) { _values[(Normal(path), name)] = value; OnUserSettingChanged?.Invoke(name, value); }
        public void SetValue(string name, string value) => SetValue("", name, value);
        /// <summary>
        /// Lists the first segment below the path. With stored paths "Scenes/s1" and
        /// "Scenes/s1/Actions/a1", GetKeys("Scenes") strips "Scenes/" to give "s1" and
        /// "s1/Actions/a1", takes the first segment of each and returns ["s1"] after Distinct.
        /// Values stored at the path itself are not listed.
        /// </summary>
        public string[] GetKeys(string path) => [.. _values.Keys.Where(k => k.Path.StartsWith(Normal(path) + "/", StringComparison.Ordinal))
            .Select(k => k.Path[(Normal(path).Length + 1)..].Split('/')[0]).Distinct()];
        public void DeleteKey(string path, string name)
        {
            // Removes the combined path and everything below it. ToArray copies the matching keys
            // first, so the dictionary is not changed while it is being enumerated.
            var full = Normal(Path.Combine(path, name));
            foreach (var key in _values.Keys.Where(k => k.Path == full || k.Path.StartsWith(full + "/", StringComparison.Ordinal)).ToArray())
                _values.Remove(key);
        }
        private static string Normal(string path) => path.Replace('\\', '/');
    }
}
