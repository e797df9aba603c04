/*
 * Wires presets into the application. Activation adds a settings tab holding the presets
 * management card, mirrors each stored preset as an ActivatePresetCommand in the command registry,
 * keeps those commands in step by listening to PresetsChanged, and starts the trigger monitor.
 * Deactivation undoes these steps in roughly reverse order. As an action and trigger provider, the
 * class lists the IPresetAction and IPresetTrigger services from the provider and maps a settings
 * Type string to a matching view model and control. The registry, presets, notification and
 * monitor services are resolved lazily and cached, so none of them is needed at construction.
 */
using ValsaNia.Features.Presets.Controls.Settings;
using ValsaNia.Features.Presets.Commands;
using ValsaNia.Features.Presets.Controls.Settings.PresetActions;
using ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ValsaNia.Features.Hotkeys.Notifications;

namespace ValsaNia.Features.Presets;

internal class PresetsFeature : IFeature, IProvidePresetActions, IProvidePresetTriggers
{
    private readonly IServiceProvider serviceProvider;
    private readonly ISettingsTabRegistry settingsTabRegistry;
    /// <summary>
    /// Holds the commands this feature has put into the command registry, at most one per preset
    /// id. SyncPresetCommands and UnregisterAllPresetCommands unregister exactly these instances,
    /// so the list must stay matched to what was registered.
    /// </summary>
    private readonly List<ActivatePresetCommand> _registeredPresetCommands;

    /// <summary>
    /// Backing fields for the lazy properties below. Each stays null until its property is first
    /// read.
    /// </summary>
    private ICommandRegistry? _commandRegistry;
    private IPresetsService? _presetsService;
    private INotificationService? _notificationService;
    private PresetTriggerMonitorService? _triggerMonitor;

    public string DisplayName => "Presets";

    /// <summary>
    /// Each of these properties resolves its service with GetRequiredService on first access, which
    /// throws if the service is not registered. Later reads reuse the cached instance.
    /// </summary>
    private ICommandRegistry CommandRegistry =>
       _commandRegistry ??= serviceProvider.GetRequiredService<ICommandRegistry>();

    private IPresetsService PresetsService =>
        _presetsService ??= serviceProvider.GetRequiredService<IPresetsService>();

    private INotificationService NotificationService =>
     _notificationService ??= serviceProvider.GetRequiredService<INotificationService>();

    private PresetTriggerMonitorService TriggerMonitor =>
        _triggerMonitor ??= serviceProvider.GetRequiredService<PresetTriggerMonitorService>();

    public PresetsFeature(IServiceProvider serviceProvider, ISettingsTabRegistry settingsTabRegistry)
    {
        this.serviceProvider = serviceProvider;
        this.settingsTabRegistry = settingsTabRegistry;
        _registeredPresetCommands = [];
    }

    /// <summary>
    /// The tab is registered first. Commands are then synced once for the presets already stored,
    /// and only after that does the feature subscribe to PresetsChanged. The trigger monitor is
    /// started last.
    /// </summary>
    public Task ActivateAsync()
    {
        var managementCard = new PresetsSettingsCard
        {
            DataContext = serviceProvider.GetRequiredService<PresetsSettingsCardViewModel>()
        };
        var presetSettingsViewModel = serviceProvider.GetRequiredService<PresetSettingsViewModel>();
        // The card's DataContext is its own view model; the per-preset settings view model is
        // handed over separately through this call.
        managementCard.SetPresetSettingsViewModel(presetSettingsViewModel);
        var icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/Presets.png"));
        // The "Presets" string passed here is the same one DeactivateAsync later gives to
        // UnregisterTab.
        settingsTabRegistry.RegisterTab(
            icon,
            "Presets",
            "Presets",
            3,
            managementCard
        );
        SyncPresetCommands();
        PresetsService.PresetsChanged += OnPresetsChanged;
        TriggerMonitor.Start();
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        // Stops the monitor and unsubscribes before dropping commands, so no sync can run partway
        // through teardown and re-register commands that are about to be removed.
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
    /// Reconciles the registered commands with the current presets by id. Example: commands exist
    /// for A and B, and the presets are now B (renamed to B2) and C. A is unregistered and removed,
    /// B's command gets DisplayName B2, and C gets a newly registered command. anyChanged ends
    /// true, so one notification is sent. If nothing differs, no notification goes out.
    /// </summary>
    private void SyncPresetCommands()
    {
        var presets = PresetsService.GetPresets();
        var presetIds = new HashSet<string>(presets.Select(s => s.Id));
        // ToDictionary throws on a repeated PresetId. The list never holds one, because a new
        // command is only added for an id that is not already in this map.
        var existingByPresetId = _registeredPresetCommands.ToDictionary(c => c.PresetId);
        bool anyChanged = false;

        // Remove commands for presets that no longer exist
        for (int i = _registeredPresetCommands.Count - 1; i >= 0; i--)
        {
            // The loop walks backward so RemoveAt does not shift entries it has not yet visited.
            // Removed commands stay in existingByPresetId, but their ids are absent from the
            // presets, so the loop below never looks them up.
            if (!presetIds.Contains(_registeredPresetCommands[i].PresetId))
            {
                CommandRegistry.Unregister(_registeredPresetCommands[i]);
                _registeredPresetCommands.RemoveAt(i);
                anyChanged = true;
            }
        }

        // Add commands for new presets, update names for existing ones
        foreach (var preset in presets)
        {
            if (existingByPresetId.TryGetValue(preset.Id, out var existing))
            {
                // A rename updates the registered command in place rather than unregistering it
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
                // Adding the new command to the map means a later preset with the same id is
                // treated as existing and only compared by name. So duplicate ids yield a single
                // command.
                existingByPresetId[preset.Id] = command;
                anyChanged = true;
            }
        }

        if (anyChanged)
        {
            // A single notification is sent per sync, however many commands were added, removed or
            // renamed.
            NotificationService.Notify(new HotkeyConfigurationChanged());
        }
    }

    /// <summary>
    /// Unregisters every tracked command, then empties the list, so a later ActivateAsync starts
    /// from a clean state.
    /// </summary>
    private void UnregisterAllPresetCommands()
    {
        foreach (var command in _registeredPresetCommands)
        {
            CommandRegistry.Unregister(command);
        }
        _registeredPresetCommands.Clear();
    }

    public PresetActionRegistration[] GetPresetActions()
    {
        // An action whose Category is exactly "General" is registered as general; every other
        // action is registered under its category. The services are enumerated afresh on each
        // call.
        return [.. serviceProvider.GetServices<IPresetAction>().Select(action => action.Category == "General" ? PresetActionRegistration.General(action) : PresetActionRegistration.ForCategory(action))];
    }

    /// <summary>
    /// Maps a stored action Type string to a view model and control. Several Types share the same
    /// pair: for example, the five playback and mute actions all use the audio-component-bound
    /// pair. An unrecognised Type returns false with both outputs null.
    /// </summary>
    public bool CreateControlForPresetAction(PresetActionSettings actionSettings, out PresetActionSettingsViewModel? settingsViewModel, out UserControl? settingsControl)
    {
        if (actionSettings.Type == "SelectMusicPlayerPresetAction")
        {
            settingsViewModel = CreateAudioComponentSettingsViewModel(actionSettings, AudioComponentType.MusicPlayer);
            settingsControl = new SelectAudioComponentPresetActionSettingsControl();
            return true;
        }

        if (actionSettings.Type == "SelectAmplifierPresetAction")
        {
            settingsViewModel = CreateAudioComponentSettingsViewModel(actionSettings, AudioComponentType.Amplifier);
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

        if (actionSettings.Type == "StopPlaybackPresetAction" ||
            actionSettings.Type == "StartPlaybackPresetAction" ||
            actionSettings.Type == "SkipToNextTrackPresetAction" ||
            actionSettings.Type == "SkipToPreviousTrackPresetAction" ||
            actionSettings.Type == "ToggleMutePresetAction")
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

        // Uses the same view model and control as SelectPresetPresetAction.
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

        // Both current-player playback actions share one view model and control.
        if (actionSettings.Type == "StopPlaybackOnCurrentMusicPlayerPresetAction" ||
            actionSettings.Type == "StartPlaybackOnCurrentMusicPlayerPresetAction")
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

        settingsViewModel = null;
        settingsControl = null;
        return false;
    }

    /// <summary>
    /// Finds the registered IPresetAction whose Id equals the settings Type. First throws if none
    /// matches, so each Type string tested above must also be the Id of a registered action.
    /// ActivatorUtilities supplies the given objects to matching constructor parameters and
    /// resolves the rest from the provider.
    /// </summary>
    private SelectAudioComponentPresetActionSettingsViewModel CreateAudioComponentSettingsViewModel(PresetActionSettings actionSettings, AudioComponentType audioComponentType)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        // The component type argument is what distinguishes music-player selection from amplifier
        // selection, since both use this one view model class.
        return ActivatorUtilities.CreateInstance<SelectAudioComponentPresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings, audioComponentType);
    }

    private SetAmplifierVolumePresetActionSettingsViewModel CreateSetAmplifierVolumeSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<SetAmplifierVolumePresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    private SelectPresetPresetActionSettingsViewModel CreateSelectPresetSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<SelectPresetPresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    private AudioComponentBoundPresetActionSettingsViewModel CreateAudioComponentBoundSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<AudioComponentBoundPresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    private SelectInputSourcePresetActionSettingsViewModel CreateSelectInputSourceSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<SelectInputSourcePresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    private SelectPlaybackDevicePresetActionSettingsViewModel CreateSelectPlaybackDeviceSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<SelectPlaybackDevicePresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    private CurrentAudioComponentPresetActionSettingsViewModel CreateCurrentAudioComponentSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<CurrentAudioComponentPresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    private StartPlaylistPresetActionSettingsViewModel CreateStartPlaylistSettingsViewModel(PresetActionSettings actionSettings)
    {
        var presetAction = serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
        return ActivatorUtilities.CreateInstance<StartPlaylistPresetActionSettingsViewModel>(serviceProvider, presetAction, actionSettings);
    }

    public PresetTriggerRegistration[] GetPresetTriggers()
    {
        // Unlike actions, every trigger is registered by its category, with no general case.
        return [.. serviceProvider.GetServices<IPresetTrigger>().Select(trigger => PresetTriggerRegistration.ForCategory(trigger))];
    }

    /// <summary>
    /// Maps a stored trigger Type string to a view model and control in the same way as actions. An
    /// unrecognised Type returns false with both outputs null.
    /// </summary>
    public bool CreateControlForPresetTrigger(
        PresetTriggerSettings triggerSettings,
        out PresetTriggerSettingsViewModel? settingsViewModel,
        out UserControl? settingsControl)
    {
        if (triggerSettings.Type == "InputSourceChangedPresetTrigger")
        {
            settingsViewModel = CreateInputSourceChangedTriggerSettingsViewModel(triggerSettings);
            settingsControl = new InputSourceChangedPresetTriggerSettingsControl();
            return true;
        }

        if (triggerSettings.Type == "ProgramStartupPresetTrigger")
        {
            settingsViewModel = CreateProgramStartupTriggerSettingsViewModel(triggerSettings);
            settingsControl = new ProgramStartupPresetTriggerSettingsControl();
            return true;
        }

        if (triggerSettings.Type == "ProgramShutdownPresetTrigger")
        {
            settingsViewModel = CreateProgramShutdownTriggerSettingsViewModel(triggerSettings);
            settingsControl = new ProgramShutdownPresetTriggerSettingsControl();
            return true;
        }

        settingsViewModel = null;
        settingsControl = null;
        return false;
    }

    private InputSourceChangedPresetTriggerSettingsViewModel CreateInputSourceChangedTriggerSettingsViewModel(
        PresetTriggerSettings triggerSettings)
    {
        // As with actions, First throws unless an IPresetTrigger whose Id equals the Type is
        // registered. The trigger and its settings are then passed to the view model through
        // ActivatorUtilities.
        var presetTrigger = serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
        return ActivatorUtilities.CreateInstance<InputSourceChangedPresetTriggerSettingsViewModel>(serviceProvider, presetTrigger, triggerSettings);
    }

    private ProgramStartupPresetTriggerSettingsViewModel CreateProgramStartupTriggerSettingsViewModel(
        PresetTriggerSettings triggerSettings)
    {
        var presetTrigger = serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
        return ActivatorUtilities.CreateInstance<ProgramStartupPresetTriggerSettingsViewModel>(serviceProvider, presetTrigger, triggerSettings);
    }

    private ProgramShutdownPresetTriggerSettingsViewModel CreateProgramShutdownTriggerSettingsViewModel(
        PresetTriggerSettings triggerSettings)
    {
        var presetTrigger = serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
        return ActivatorUtilities.CreateInstance<ProgramShutdownPresetTriggerSettingsViewModel>(serviceProvider, presetTrigger, triggerSettings);
    }
}
