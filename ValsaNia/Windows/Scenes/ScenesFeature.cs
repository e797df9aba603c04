using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.Scenes;
using ValsaNia.Features.Hotkeys.Notifications;
using ValsaNia.Features.Scenes.Commands;
using ValsaNia.Features.Scenes.Controls.Settings;
using ValsaNia.Features.Scenes.Controls.Settings.SceneActions;
using ValsaNia.Features.Settings.Services;

namespace ValsaNia.Features.Scenes;

/// <summary>
/// Scenes feature (missing from the first commit; written from its callers, ScenesServiceRegistration and the scene
/// settings, after PresetsFeature): the Settings > Scenes tab, one ActivateSceneCommand per scene for hotkeys, and the
/// standard scene actions with their settings controls.
/// </summary>
internal class ScenesFeature(IServiceProvider serviceProvider, ISettingsTabRegistry settingsTabRegistry) : IFeature, IProvideSceneActions
{
    private readonly List<ActivateSceneCommand> _sceneCommands = [];

    public string DisplayName => "Scenes";

    private IScenesService ScenesService => serviceProvider.GetRequiredService<IScenesService>();
    private ICommandRegistry CommandRegistry => serviceProvider.GetRequiredService<ICommandRegistry>();

    public Task ActivateAsync()
    {
        var card = new ScenesSettingsCard { DataContext = serviceProvider.GetRequiredService<ScenesSettingsCardViewModel>() };
        card.SetSceneSettingsViewModel(serviceProvider.GetRequiredService<SceneSettingsViewModel>());
        var icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/Presets.png"));
        settingsTabRegistry.RegisterTab(icon, "Scenes", "Scenes", 4, card);

        SyncSceneCommands();
        ScenesService.ScenesChanged += OnScenesChanged;
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        ScenesService.ScenesChanged -= OnScenesChanged;
        foreach (var command in _sceneCommands)
            CommandRegistry.Unregister(command);
        _sceneCommands.Clear();
        settingsTabRegistry.UnregisterTab("Scenes");
        return Task.CompletedTask;
    }

    private void OnScenesChanged(object? sender, EventArgs e) => SyncSceneCommands();

    /// <summary>Registers a command for each new scene, renames kept ones and drops those of removed scenes.</summary>
    private void SyncSceneCommands()
    {
        var scenes = ScenesService.GetScenes();
        foreach (var command in _sceneCommands.Where(c => scenes.All(s => s.Id != c.SceneId)).ToArray())
        {
            CommandRegistry.Unregister(command);
            _sceneCommands.Remove(command);
        }

        foreach (var scene in scenes)
        {
            var existing = _sceneCommands.FirstOrDefault(c => c.SceneId == scene.Id);
            if (existing != null)
            {
                existing.DisplayName = scene.Name;
                continue;
            }

            var command = new ActivateSceneCommand(scene.Id, scene.Name);
            CommandRegistry.Register(command);
            _sceneCommands.Add(command);
        }

        serviceProvider.GetRequiredService<INotificationService>().Notify(new HotkeyConfigurationChanged());
    }

    public SceneActionRegistration[] GetSceneActions() =>
        serviceProvider.GetServices<ISceneAction>()
            .Select(action => action.Category == SceneActionCategories.General
                ? SceneActionRegistration.General(action)
                : SceneActionRegistration.ForCategory(action))
            .ToArray();

    public bool CreateControlForSceneAction(SceneActionSettings actionSettings,
                                            out SceneActionSettingsViewModel? settingsViewModel,
                                            out UserControl? settingsControl)
    {
        var action = serviceProvider.GetServices<ISceneAction>().FirstOrDefault(a => a.Id == actionSettings.Type);
        (settingsViewModel, settingsControl) = action?.Id switch
        {
            null => default,
            "SelectAmplifierSceneAction" => Create<SelectAudioComponentSceneActionSettingsViewModel>(new SelectAudioComponentSceneActionSettingsControl(), action, actionSettings, AudioComponentType.Amplifier),
            "SelectMusicPlayerSceneAction" => Create<SelectAudioComponentSceneActionSettingsViewModel>(new SelectAudioComponentSceneActionSettingsControl(), action, actionSettings, AudioComponentType.MusicPlayer),
            "SetAmplifierVolumeSceneAction" => Create<SetAmplifierVolumeSceneActionSettingsViewModel>(new SetAmplifierVolumeSceneActionSettingsControl(), action, actionSettings),
            "SelectPresetSceneAction" or "SelectMusicPlayerPresetSceneAction" => Create<SelectPresetSceneActionSettingsViewModel>(new SelectPresetSceneActionSettingsControl(), action, actionSettings),
            "SelectInputSourceSceneAction" => Create<SelectInputSourceSceneActionSettingsViewModel>(new SelectInputSourceSceneActionSettingsControl(), action, actionSettings),
            "SelectPlaybackDeviceSceneAction" => Create<SelectPlaybackDeviceSceneActionSettingsViewModel>(new SelectPlaybackDeviceSceneActionSettingsControl(), action, actionSettings),
            _ when action is IAudioComponentSpecificSceneAction => Create<AudioComponentBoundSceneActionSettingsViewModel>(new AudioComponentBoundSceneActionSettingsControl(), action, actionSettings),
            _ => default
        };
        return settingsViewModel != null;
    }

    private (SceneActionSettingsViewModel?, UserControl?) Create<T>(UserControl control, params object[] arguments) where T : SceneActionSettingsViewModel =>
        (ActivatorUtilities.CreateInstance<T>(serviceProvider, arguments), control);
}
