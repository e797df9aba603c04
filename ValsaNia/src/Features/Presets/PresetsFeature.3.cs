/*
 * Wires the presets feature into the application. On activation it adds a settings tab, registers
 * one activation command per stored preset, and starts the trigger monitor. Deactivation undoes
 * those steps in reverse order. The list of registered commands is the shared state that
 * SyncPresetCommands keeps aligned with the preset service, both at activation and on each
 * PresetsChanged event. The class also provides preset actions and triggers: it lists those
 * registered in the service container and maps each stored settings Type string to a matching
 * settings view model and editor control.
 */
using ValsaNia.Features.Hotkeys.Notifications;
using ValsaNia.Features.Presets.Commands;
using ValsaNia.Features.Presets.Controls.Settings;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets.Controls.Settings.PresetActions;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Presets.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Presets;

/// <summary>
/// Takes the service provider itself and resolves most services through the lazy properties below,
/// instead of receiving each dependency in the constructor.
/// </summary>
class PresetsFeature(
    IServiceProvider serviceProvider,
    ISettingsTabRegistry settingsTabRegistry
) : IFeature, IProvidePresetActions, IProvidePresetTriggers
{
    public string DisplayName => "Presets";

    /// <summary>
    /// Each service is resolved on first use and cached in the property's backing field by ??=, so
    /// resolution happens at the first call that needs it rather than at construction.
    /// </summary>
    private ICommandRegistry CommandRegistry => field ??= serviceProvider.GetRequiredService<ICommandRegistry>();
    private IPresetsService PresetsService => field ??= serviceProvider.GetRequiredService<IPresetsService>();
    private INotificationService NotificationService => field ??= serviceProvider.GetRequiredService<INotificationService>();
    private PresetTriggerMonitorService TriggerMonitor => field ??= serviceProvider.GetRequiredService<PresetTriggerMonitorService>();

    /// <summary>
    /// Commands this feature has added to the command registry, at most one per preset id.
    /// SyncPresetCommands keeps it matching the preset list and UnregisterAllPresetCommands empties
    /// it.
    /// </summary>
    private readonly List<ActivatePresetCommand> _registeredPresetCommands = new();

    public Task ActivateAsync()
    {
        // The card gets its own view model from the container. The preset editor view model is
        // handed to it separately before the tab is registered.
        var settingsCard = new PresetsSettingsCard
        {
            DataContext = serviceProvider.GetRequiredService<PresetsSettingsCardViewModel>()
        };

        var presetSettingsViewModel = serviceProvider.GetRequiredService<PresetSettingsViewModel>();
        settingsCard.SetPresetSettingsViewModel(presetSettingsViewModel);

        // The pack URI points at a resource built into the application assembly.
        var icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/Presets.png"));

        // DeactivateAsync removes the tab by this same key string, so the two must stay identical.
        settingsTabRegistry.RegisterTab(
            iconSource: icon,
            label: "Presets",
            key: "Presets",
            order: 3,
            control: settingsCard);

        // Syncing before subscribing registers the presets that already exist, even if no change
        // event ever fires.
        SyncPresetCommands();
        PresetsService.PresetsChanged += OnPresetsChanged;
        TriggerMonitor.Start();

        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        // Teardown runs in reverse of activation: the monitor stops and the handler is detached
        // before the commands are cleared, so no change event can register commands again during
        // shutdown.
        TriggerMonitor.Stop();
        PresetsService.PresetsChanged -= OnPresetsChanged;
        UnregisterAllPresetCommands();
        settingsTabRegistry.UnregisterTab("Presets");
        return Task.CompletedTask;
    }

    private void OnPresetsChanged(object? sender, EventArgs e)
    {
        SyncPresetCommands();
    }

    /// <summary>
    /// Reconciles the registered commands with the current presets in two passes: first it removes
    /// commands whose preset is gone, then it renames or creates a command for each preset.
    /// Example: with commands for A and B, and presets B (now renamed) and C, A is unregistered,
    /// B's DisplayName is updated, C gets a new command, and one HotkeyConfigurationChanged
    /// notification follows.
    /// </summary>
    private void SyncPresetCommands()
    {
        var presets = PresetsService.GetPresets();
        // A set gives constant-time membership checks in the removal loop; duplicate preset ids
        // collapse to one entry.
        var presetIds = new HashSet<string>(presets.Select(static s => s.Id));
        // ToDictionary throws on a duplicate key. The list never holds two commands for one id,
        // because the creation branch below also records each new command in this dictionary.
        var existingById = _registeredPresetCommands.ToDictionary(static c => c.PresetId);
        var anyChanged = false;

        // Unregister commands for presets that no longer exist
        for (var i = _registeredPresetCommands.Count - 1; i >= 0; i--)
        {
            var command = _registeredPresetCommands[i];
            if (!presetIds.Contains(command.PresetId))
            {
                CommandRegistry.Unregister(command);
                _registeredPresetCommands.RemoveAt(i);
                anyChanged = true;
            }
        }

        // Update or create preset commands
        foreach (var preset in presets)
        {
            // The dictionary was built before the removals and still holds removed commands, but
            // their ids are not in presets, so no lookup reaches them.
            if (existingById.TryGetValue(preset.Id, out var existing))
            {
                // A rename updates the registered command object in place instead of unregistering
                // and registering a new one.
                if (existing.DisplayName != preset.Name)
                {
                    existing.DisplayName = preset.Name;
                    anyChanged = true;
                }
            }
            else
            {
                var command = new ActivatePresetCommand(preset.Id, preset.Name);
                CommandRegistry.Register(command);
                _registeredPresetCommands.Add(command);
                // Recording the new command here makes a second preset with the same id take the
                // rename path instead of registering a duplicate.
                existingById[preset.Id] = command;
                anyChanged = true;
            }
        }

        // One notification per sync, and only when something was added, removed or renamed; a
        // change event with an unchanged list sends nothing.
        if (anyChanged)
            NotificationService.Notify(new HotkeyConfigurationChanged());
    }

    /// <summary>
    /// Runs on deactivation. Clearing the list lets a later ActivateAsync start empty and have the
    /// sync create every command again.
    /// </summary>
    private void UnregisterAllPresetCommands()
    {
        foreach (var command in _registeredPresetCommands)
            CommandRegistry.Unregister(command);
        _registeredPresetCommands.Clear();
    }

    /// <summary>
    /// Actions whose Category equals "General" (ordinal, case-sensitive) are wrapped with General;
    /// all others go through ForCategory.
    /// </summary>
    public PresetActionRegistration[] GetPresetActions()
    {
        return serviceProvider.GetServices<IPresetAction>()
            .Select(action => action.Category == "General"
                ? PresetActionRegistration.General(action)
                : PresetActionRegistration.ForCategory(action))
            .ToArray();
    }

    /// <summary>
    /// Maps a stored action Type string to an editor view model and control. Any type not listed
    /// returns false with both outputs null.
    /// </summary>
    public bool CreateControlForPresetAction(
        PresetActionSettings actionSettings,
        out PresetActionSettingsViewModel? settingsViewModel,
        out System.Windows.Controls.UserControl? settingsControl)
    {
        // The music player and amplifier selectors share one view model and control and differ
        // only in the AudioComponentType passed in.
        if (actionSettings.Type == "SelectMusicPlayerPresetAction")
        {
            settingsViewModel = CreateAudioComponentSettingsViewModel(
                actionSettings,
                Contracts.Features.AudioComponents.AudioComponentType.MusicPlayer);
            settingsControl = new SelectAudioComponentPresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "SelectAmplifierPresetAction")
        {
            settingsViewModel = CreateAudioComponentSettingsViewModel(
                actionSettings,
                Contracts.Features.AudioComponents.AudioComponentType.Amplifier);
            settingsControl = new SelectAudioComponentPresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "SetAmplifierVolumePresetAction")
        {
            settingsViewModel = CreateSetAmplifierVolumeSettingsViewModel(actionSettings);
            settingsControl = new SetAmplifierVolumePresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "SelectPresetPresetAction")
        {
            settingsViewModel = CreateSelectPresetSettingsViewModel(actionSettings);
            settingsControl = new SelectPresetPresetActionSettingsControl();
            return true;
        }

        // These five playback actions share one view model and control bound to an audio
        // component.
        if (actionSettings.Type is "StopPlaybackPresetAction" or "StartPlaybackPresetAction"
            or "SkipToNextTrackPresetAction" or "SkipToPreviousTrackPresetAction" or "ToggleMutePresetAction")
        {
            settingsViewModel = CreateAudioComponentBoundSettingsViewModel(actionSettings);
            settingsControl = new AudioComponentBoundPresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "SelectInputSourcePresetAction")
        {
            settingsViewModel = CreateSelectInputSourceSettingsViewModel(actionSettings);
            settingsControl = new SelectInputSourcePresetActionSettingsControl();
            return true;
        }

        // Reuses the preset selection view model and control of SelectPresetPresetAction.
        if (actionSettings.Type == "SelectMusicPlayerPresetPresetAction")
        {
            settingsViewModel = CreateSelectPresetSettingsViewModel(actionSettings);
            settingsControl = new SelectPresetPresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "SelectPlaybackDevicePresetAction")
        {
            settingsViewModel = CreateSelectPlaybackDeviceSettingsViewModel(actionSettings);
            settingsControl = new SelectPlaybackDevicePresetActionSettingsControl();
            return true;
        }

        // Both actions that target the current music player share one view model and control.
        if (actionSettings.Type is "StopPlaybackOnCurrentMusicPlayerPresetAction" or "StartPlaybackOnCurrentMusicPlayerPresetAction")
        {
            settingsViewModel = CreateCurrentAudioComponentSettingsViewModel(actionSettings);
            settingsControl = new CurrentAudioComponentPresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "StartPlaylistPresetAction")
        {
            settingsViewModel = CreateStartPlaylistSettingsViewModel(actionSettings);
            settingsControl = new StartPlaylistPresetActionSettingsControl();
            return true;
        }

        // Out parameters must be assigned on every path, so an unknown type still sets them before
        // returning false.
        settingsViewModel = null;
        settingsControl = null;
        return false;
    }

    /// <summary>
    /// Finds the registered action whose Id equals the settings Type; First throws
    /// InvalidOperationException if none matches. ActivatorUtilities then builds the view model,
    /// taking the action, settings and component type as explicit arguments and resolving other
    /// constructor parameters from the container. The factories below follow the same steps without
    /// the component type.
    /// </summary>
    private SelectAudioComponentPresetActionSettingsViewModel CreateAudioComponentSettingsViewModel(
        PresetActionSettings actionSettings,
        Contracts.Features.AudioComponents.AudioComponentType audioComponentType)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<SelectAudioComponentPresetActionSettingsViewModel>(serviceProvider, action, actionSettings, audioComponentType);
    }

    private SetAmplifierVolumePresetActionSettingsViewModel CreateSetAmplifierVolumeSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<SetAmplifierVolumePresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    private SelectPresetPresetActionSettingsViewModel CreateSelectPresetSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<SelectPresetPresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    private AudioComponentBoundPresetActionSettingsViewModel CreateAudioComponentBoundSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<AudioComponentBoundPresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    private SelectInputSourcePresetActionSettingsViewModel CreateSelectInputSourceSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<SelectInputSourcePresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    private SelectPlaybackDevicePresetActionSettingsViewModel CreateSelectPlaybackDeviceSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<SelectPlaybackDevicePresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    private CurrentAudioComponentPresetActionSettingsViewModel CreateCurrentAudioComponentSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<CurrentAudioComponentPresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    private StartPlaylistPresetActionSettingsViewModel CreateStartPlaylistSettingsViewModel(
        PresetActionSettings actionSettings)
    {
        var action = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<StartPlaylistPresetActionSettingsViewModel>(serviceProvider, action, actionSettings);
    }

    /// <summary>
    /// Every trigger is registered under its own category; unlike actions, there is no General
    /// branch.
    /// </summary>
    public PresetTriggerRegistration[] GetPresetTriggers()
    {
        return serviceProvider.GetServices<IPresetTrigger>()
            .Select(static trigger => PresetTriggerRegistration.ForCategory(trigger))
            .ToArray();
    }

    /// <summary>
    /// Same mapping as for actions: three known trigger types, and false with null outputs for
    /// anything else.
    /// </summary>
    public bool CreateControlForPresetTrigger(
        PresetTriggerSettings triggerSettings,
        out PresetTriggerSettingsViewModel? settingsViewModel,
        out System.Windows.Controls.UserControl? settingsControl)
    {
        if (triggerSettings.Type == "InputSourceChangedPresetTrigger")
        {
            settingsViewModel = CreateInputSourceChangedTriggerSettingsViewModel(triggerSettings);
            settingsControl = new Controls.Settings.PresetTriggers.InputSourceChangedPresetTriggerSettingsControl();
            return true;
        }

        if (triggerSettings.Type == "ProgramStartupPresetTrigger")
        {
            settingsViewModel = CreateProgramStartupTriggerSettingsViewModel(triggerSettings);
            settingsControl = new Controls.Settings.PresetTriggers.ProgramStartupPresetTriggerSettingsControl();
            return true;
        }

        if (triggerSettings.Type == "ProgramShutdownPresetTrigger")
        {
            settingsViewModel = CreateProgramShutdownTriggerSettingsViewModel(triggerSettings);
            settingsControl = new Controls.Settings.PresetTriggers.ProgramShutdownPresetTriggerSettingsControl();
            return true;
        }

        settingsViewModel = null;
        settingsControl = null;
        return false;
    }

    /// <summary>
    /// Matches the trigger whose Id equals the settings Type, again throwing from First when none
    /// is registered, and builds the view model with the trigger and settings as explicit
    /// arguments.
    /// </summary>
    private Controls.Settings.PresetTriggers.InputSourceChangedPresetTriggerSettingsViewModel CreateInputSourceChangedTriggerSettingsViewModel(
        PresetTriggerSettings triggerSettings)
    {
        var trigger = serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<Controls.Settings.PresetTriggers.InputSourceChangedPresetTriggerSettingsViewModel>(serviceProvider, trigger, triggerSettings);
    }

    private Controls.Settings.PresetTriggers.ProgramStartupPresetTriggerSettingsViewModel CreateProgramStartupTriggerSettingsViewModel(
        PresetTriggerSettings triggerSettings)
    {
        var trigger = serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<Controls.Settings.PresetTriggers.ProgramStartupPresetTriggerSettingsViewModel>(serviceProvider, trigger, triggerSettings);
    }

    private Controls.Settings.PresetTriggers.ProgramShutdownPresetTriggerSettingsViewModel CreateProgramShutdownTriggerSettingsViewModel(
        PresetTriggerSettings triggerSettings)
    {
        var trigger = serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<Controls.Settings.PresetTriggers.ProgramShutdownPresetTriggerSettingsViewModel>(serviceProvider, trigger, triggerSettings);
    }
}
