/*
 * Connects presets to the rest of the application: it adds a Presets settings tab, keeps one
 * activate-preset command in the command registry for each stored preset, and starts and stops the
 * preset trigger monitor. ActivateAsync and DeactivateAsync bracket that lifetime in mirrored
 * order. It also acts as the provider of preset actions and triggers. For each one it builds a
 * registration that lists the components it applies to, mostly connected components with a
 * matching capability. It also maps a stored action or trigger type string to a settings view
 * model and control pair. Services are resolved from the container on first use and cached in
 * nullable fields.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets.Controls.Settings;
using ValsaNia.Features.Presets.Controls.Settings.PresetActions;
using ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;
using ValsaNia.Features.Presets.StandardPresetActions;
using ValsaNia.Features.Presets.StandardPresetTriggers;
using ValsaNia.Features.Hotkeys.Notifications;
using ValsaNia.Features.Presets.Commands;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.AudioComponents;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.Features.Presets
{
    /// <summary>
    /// Presets feature.
    /// Registers preset infrastructure and provides the Settings > Presets tab.
    /// </summary>
    internal class PresetsFeature : IFeature, IProvidePresetActions, IProvidePresetTriggers
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingsTabRegistry _settingsTabRegistry;
        /// <summary>
        /// Commands this feature has put into the command registry, with at most one per preset Id.
        /// SyncPresetCommands and UnregisterAllPresetCommands depend on this list matching the
        /// registry exactly.
        /// </summary>
        private readonly List<ActivatePresetCommand> _registeredPresetCommands;
        /// <summary>
        /// The service fields below stay null until the matching property is first read.
        /// </summary>
        private ICommandRegistry? _commandRegistry;
        private IPresetsService? _presetsService;
        private INotificationService? _notificationService;
        private PresetTriggerMonitorService? _triggerMonitor;

        public string DisplayName => "Presets";

        public PresetsFeature(IServiceProvider serviceProvider, ISettingsTabRegistry settingsTabRegistry)
        {
            _serviceProvider = serviceProvider;
            _settingsTabRegistry = settingsTabRegistry;
            _registeredPresetCommands = [];
        }

        /// <summary>
        /// Each property resolves its service on first access through ??= and reuses it afterwards.
        /// GetRequiredService throws if the service is not registered, so a missing service shows
        /// up at first use rather than at construction.
        /// </summary>
        private ICommandRegistry CommandRegistry => _commandRegistry ??= _serviceProvider.GetRequiredService<ICommandRegistry>();
        private IPresetsService PresetsService => _presetsService ??= _serviceProvider.GetRequiredService<IPresetsService>();
        private INotificationService NotificationService => _notificationService ??= _serviceProvider.GetRequiredService<INotificationService>();
        private PresetTriggerMonitorService TriggerMonitor => _triggerMonitor ??= _serviceProvider.GetRequiredService<PresetTriggerMonitorService>();

        public Task ActivateAsync()
        {
            // Create and configure UI
            PresetsSettingsCard presetsSettingsCard = new();
            // The card gets its own view model as DataContext, and the preset settings view model
            // is handed over separately through SetPresetSettingsViewModel.
            presetsSettingsCard.DataContext = _serviceProvider.GetRequiredService<PresetsSettingsCardViewModel>();
            var viewModel = _serviceProvider.GetRequiredService<PresetSettingsViewModel>();
            presetsSettingsCard.SetPresetSettingsViewModel(viewModel);
            var icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/Presets.png"));
            // DeactivateAsync removes this tab by the name "Presets", so the strings passed here
            // and there must stay in step.
            _settingsTabRegistry.RegisterTab(icon, "Presets", "Presets", 3, presetsSettingsCard, IconColorType.White);

            // Commands are synced before subscribing so that presets which already exist are
            // registered once. Later edits arrive through OnPresetsChanged.
            SyncPresetCommands();
            PresetsService.PresetsChanged += OnPresetsChanged;

            // The trigger monitor starts last, after the preset commands are in place.
            TriggerMonitor.Start();

            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            // Teardown runs in reverse order of activation. The monitor stops first so no trigger
            // fires while commands are being removed. Unsubscribing before unregistering keeps a
            // late PresetsChanged from re-adding commands.
            TriggerMonitor.Stop();
            PresetsService.PresetsChanged -= OnPresetsChanged;
            UnregisterAllPresetCommands();
            _settingsTabRegistry.UnregisterTab("Presets");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any preset change runs a full resync, which is idempotent: a call with no real
        /// difference registers nothing and sends no notification.
        /// </summary>
        private void OnPresetsChanged(object? sender, EventArgs e)
        {
            SyncPresetCommands();
        }

        /// <summary>
        /// Reconciles the registered commands with the current presets in three steps: remove
        /// orphaned commands, rename changed ones, and add new ones. Example: registered commands
        /// for A and B, and presets B (renamed) and C. A's command is unregistered, B's DisplayName
        /// is updated in place, and a command for C is registered. A single
        /// HotkeyConfigurationChanged notification is then sent.
        /// </summary>
        private void SyncPresetCommands()
        {
            var presets = PresetsService.GetPresets();

            var currentPresetIds = new HashSet<string>(presets.Select(s => s.Id));
            // ToDictionary throws on a repeated PresetId, so the list must never hold two commands
            // for one preset. The add branch below keeps this rule by recording each new command
            // in this dictionary. The dictionary still holds commands removed in the next loop,
            // but their Ids are not among the current presets, so they are never looked up.
            var registeredById = _registeredPresetCommands.ToDictionary(c => c.PresetId);

            bool changed = false;

            // Remove commands for deleted presets
            for (int i = _registeredPresetCommands.Count - 1; i >= 0; i--)
            {
                var command = _registeredPresetCommands[i];
                if (!currentPresetIds.Contains(command.PresetId))
                {
                    CommandRegistry.Unregister(command);
                    _registeredPresetCommands.RemoveAt(i);
                    changed = true;
                }
            }

            // Add or update commands for current presets
            foreach (var session in presets)
            {
                // If two presets share an Id, the second one finds the command made for the first,
                // so only one command is registered. That command's DisplayName ends up as the
                // later preset's name.
                if (registeredById.TryGetValue(session.Id, out var existing))
                {
                    // Renaming changes the existing command object in place rather than
                    // unregistering and re-registering it.
                    if (existing.DisplayName != session.Name)
                    {
                        existing.DisplayName = session.Name;
                        changed = true;
                    }
                }
                else
                {
                    var command = new ActivatePresetCommand(session.Id, session.Name);
                    CommandRegistry.Register(command);
                    _registeredPresetCommands.Add(command);
                    // Adding the new command to the lookup stops a repeated Id later in the same
                    // list from registering a second command.
                    registeredById[session.Id] = command;
                    changed = true;
                }
            }

            // Listeners are told about hotkey configuration only when a command was added, removed
            // or renamed.
            if (changed)
            {
                NotificationService.Notify(new HotkeyConfigurationChanged());
            }
        }

        private void UnregisterAllPresetCommands()
        {
            foreach (var command in _registeredPresetCommands)
            {
                CommandRegistry.Unregister(command);
            }

            // Clearing the list lets a later ActivateAsync start from an empty list and register
            // every preset again.
            _registeredPresetCommands.Clear();
        }

        /// <summary>
        /// All IPresetAction services are resolved on every call. Registrations built from
        /// component state therefore reflect which components are connected at the moment of the
        /// call.
        /// </summary>
        public PresetActionRegistration[] GetPresetActions()
        {
            var presetActions = _serviceProvider.GetServices<IPresetAction>();
            return presetActions.Select(CreateActionRegistration).ToArray();
        }

        /// <summary>
        /// The type tests run in order and the first match wins. Actions with no special handling
        /// fall through to category matching. An action whose Category is exactly "General"
        /// (case-sensitive) is offered for all categories; any other action is offered only for its
        /// own category.
        /// </summary>
        private PresetActionRegistration CreateActionRegistration(IPresetAction action)
        {
            if (action is PausePlaybackPresetAction)
            {
                return RegisterForCapability<IPlaybackControlCapability>(action);
            }

            if (action is SetMutePresetAction)
            {
                return RegisterForCapability<IVolumeControlCapability>(action);
            }

            if (action is DeviceGroupPresetAction)
            {
                return RegisterGroupAction(action);
            }

            if (action is WaitUntilReadyPresetAction)
            {
                // This list comes from the component registry's amplifier and music player
                // registrations rather than from the connected components. Distinct removes an Id
                // listed under both types.
                var readyDeviceIds = _serviceProvider.GetRequiredService<IAudioComponentRegistry>()
                    .GetAllRegistrations(AudioComponentType.Amplifier, AudioComponentType.MusicPlayer)
                    .Select(component => component.Id)
                    .Distinct()
                    .ToArray();

                return PresetActionRegistration.ForSpecificComponents(action, readyDeviceIds);
            }

            if (action is PowerPresetAction)
            {
                var componentManager = _serviceProvider.GetRequiredService<IAudioComponentManager>();
                var capabilities = _serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();

                // Only components that are connected and whose capabilities include power control
                // are offered for this action.
                var powerControlDevices = componentManager.ActiveComponents.Where(component => component.Status == AudioComponentStatus.Connected &&
                                                                                                capabilities.GetCapabilitiesFor(component).HasCapability<IPowerControlCapability>())
                                                                           .Select(component => component.Id)
                                                                           .ToArray();

                return PresetActionRegistration.ForSpecificComponents(action, powerControlDevices);
            }

            if (action is SetSoundControlPresetAction soundAction)
            {
                var componentManager = _serviceProvider.GetRequiredService<IAudioComponentManager>();
                var capabilities = _serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();

                // The component's capabilities are first narrowed to those for the action's
                // ComponentType before checking for sound control. A device whose sound control
                // belongs to a different component type is therefore left out.
                var soundControlDevices = componentManager.ActiveComponents.Where(component => component.Status == AudioComponentStatus.Connected &&
                                                                                                capabilities.GetCapabilitiesFor(component)
                                                                                                            .Where(c => c.ComponentType == soundAction.ComponentType)
                                                                                                            .HasCapability<ISoundControlCapability>())
                                                                           .Select(component => component.Id)
                                                                           .ToArray();

                return PresetActionRegistration.ForSpecificComponents(action, soundControlDevices);
            }

            // Default: Category-based matching with general actions available for all categories
            if (action.Category == "General")
            {
                return PresetActionRegistration.General(action);
            }

            return PresetActionRegistration.ForCategory(action);
        }

        /// <summary>
        /// Chooses a settings view model and control for a stored action by comparing its Type
        /// string with fixed action Ids. It returns false with both outputs null for an unknown
        /// type. In the branches that look up the action, First throws InvalidOperationException if
        /// no registered IPresetAction has that Id.
        /// </summary>
        public bool CreateControlForPresetAction(PresetActionSettings actionSettings,
                                                 out PresetActionSettingsViewModel? settingsViewModel,
                                                 out UserControl? settingsControl)
        {
            // Create a settings view model based on the action registrations
            if (actionSettings.Type == "DelayPresetAction" || actionSettings.Type == "WaitUntilReadyPresetAction")
            {
                var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
                // The timed view model is built directly with new, unlike most others, which go
                // through ActivatorUtilities. That call fills the constructor parameters not
                // passed here from the service provider.
                settingsViewModel = new TimedPresetActionSettingsViewModel(action, actionSettings);
                settingsControl = new TimedPresetActionSettingsControl();

                return true;
            }

            if (actionSettings.Type == "GroupDevicesPresetAction" || actionSettings.Type == "UngroupDevicesPresetAction")
            {
                var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
                settingsViewModel = ActivatorUtilities.CreateInstance<DeviceGroupPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
                settingsControl = new DeviceGroupPresetActionSettingsControl();

                return true;
            }

            if (actionSettings.Type == "SetAmplifierSoundControlPresetAction" || actionSettings.Type == "SetMusicPlayerSoundControlPresetAction")
            {
                var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
                settingsViewModel = ActivatorUtilities.CreateInstance<SetSoundControlPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
                settingsControl = new SetSoundControlPresetActionSettingsControl();

                return true;
            }

            // The two select-component types share one view model and control. The
            // AudioComponentType passed in is the only difference between them.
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

            // All of these simple device-bound actions share one view model and control, which
            // only need the target component.
            if (actionSettings.Type == "StopPlaybackPresetAction" ||
                actionSettings.Type == "PausePlaybackPresetAction" ||
                actionSettings.Type == "MutePresetAction" ||
                actionSettings.Type == "UnmutePresetAction" ||
                actionSettings.Type == "StartPlaybackPresetAction" ||
                actionSettings.Type == "SkipToNextTrackPresetAction" ||
                actionSettings.Type == "SkipToPreviousTrackPresetAction" ||
                actionSettings.Type == "ToggleMutePresetAction" ||
                actionSettings.Type == "PowerOnPresetAction" ||
                actionSettings.Type == "StandbyPresetAction" ||
                actionSettings.Type == "TogglePowerPresetAction")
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

            // This type reuses the same view model and control as SelectPresetPresetAction.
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

            if (actionSettings.Type == "StopPlaybackOnCurrentMusicPlayerPresetAction" ||
                actionSettings.Type == "PausePlaybackOnCurrentMusicPlayerPresetAction" ||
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

            // Unknown types leave both outputs null and return false for the caller to handle.
            settingsViewModel = null;
            settingsControl = null;

            return false;
        }

        /// <summary>
        /// Offers the action to every connected component whose resolved capabilities include
        /// TCapability. The array is empty if none qualifies.
        /// </summary>
        private PresetActionRegistration RegisterForCapability<TCapability>(IPresetAction action) where TCapability : ICapability
        {
            var componentManager = _serviceProvider.GetRequiredService<IAudioComponentManager>();
            var resolver = _serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();

            var componentsWithCapability = componentManager.ActiveComponents.Where(component => component.Status == AudioComponentStatus.Connected &&
                                                                                                 resolver.GetCapabilitiesFor(component).HasCapability<TCapability>())
                                                            .Select(component => component.Id)
                                                            .ToArray();

            return PresetActionRegistration.ForSpecificComponents(action, componentsWithCapability);
        }

        /// <summary>
        /// A connected component is offered for grouping only if at least one other connected
        /// component has a compatible link capability. Example: with A, B and C connected, where A
        /// and B are compatible and C matches neither, the result is [A, B]. With a single
        /// connected component the result is empty. Every pair is compared, so the cost grows with
        /// the square of the number of connected components.
        /// </summary>
        private PresetActionRegistration RegisterGroupAction(IPresetAction action)
        {
            var componentManager = _serviceProvider.GetRequiredService<IAudioComponentManager>();
            var resolver = _serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();

            // Capabilities are resolved once per component here and reused in the pairwise check
            // below.
            var devices = componentManager.ActiveComponents.Where(component => component.Status == AudioComponentStatus.Connected)
                                          .Select(component => (Id: component.Id, Link: resolver.GetCapabilitiesFor(component).FindCapability<IDeviceLinkCapability>()))
                                          .ToArray();

            // The peer.Id != device.Id test stops a component from counting itself as a compatible
            // partner.
            var groupableDeviceIds = devices.Where(device => devices.Any(peer => peer.Id != device.Id && DeviceGroupPresetAction.AreCompatible(device.Link, peer.Link)))
                                            .Select(device => device.Id)
                                            .ToArray();

            return PresetActionRegistration.ForSpecificComponents(action, groupableDeviceIds);
        }

        private SelectAudioComponentPresetActionSettingsViewModel CreateAudioComponentSettingsViewModel(
            PresetActionSettings actionSettings,
            AudioComponentType audioComponentType)
        {
            // Each helper below finds the action whose Id equals the stored Type and builds its
            // view model through ActivatorUtilities. First throws if no such action is registered.
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<SelectAudioComponentPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings, audioComponentType);
        }

        private SetAmplifierVolumePresetActionSettingsViewModel CreateSetAmplifierVolumeSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<SetAmplifierVolumePresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        private SelectPresetPresetActionSettingsViewModel CreateSelectPresetSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<SelectPresetPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        private AudioComponentBoundPresetActionSettingsViewModel CreateAudioComponentBoundSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<AudioComponentBoundPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        private SelectInputSourcePresetActionSettingsViewModel CreateSelectInputSourceSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<SelectInputSourcePresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        private SelectPlaybackDevicePresetActionSettingsViewModel CreateSelectPlaybackDeviceSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<SelectPlaybackDevicePresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        private CurrentAudioComponentPresetActionSettingsViewModel CreateCurrentAudioComponentSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<CurrentAudioComponentPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        private StartPlaylistPresetActionSettingsViewModel CreateStartPlaylistSettingsViewModel(PresetActionSettings actionSettings)
        {
            var action = _serviceProvider.GetServices<IPresetAction>().First(a => a.Id == actionSettings.Type);
            return ActivatorUtilities.CreateInstance<StartPlaylistPresetActionSettingsViewModel>(_serviceProvider, action, actionSettings);
        }

        /// <summary>
        /// As with actions, every trigger service is resolved on every call, so the component lists
        /// match the state at the time of the call.
        /// </summary>
        public PresetTriggerRegistration[] GetPresetTriggers()
        {
            var presetTriggers = _serviceProvider.GetServices<IPresetTrigger>();
            return presetTriggers.Select(CreateTriggerRegistration).ToArray();
        }

        private PresetTriggerRegistration CreateTriggerRegistration(IPresetTrigger trigger)
        {
            // State-change triggers are bound to the components that support the watched state
            if (trigger is DeviceStatePresetTrigger)
            {
                // The registry is resolved before the connection check because only that branch
                // uses it.
                var componentRegistry = _serviceProvider.GetRequiredService<IAudioComponentRegistry>();

                // Connection triggers get every registered amplifier and music player Id, with
                // duplicates removed, instead of the capability-filtered active components.
                if (trigger is DeviceConnectionChangedPresetTrigger)
                {
                    var registrationIds = componentRegistry
                        .GetAllRegistrations(AudioComponentType.Amplifier, AudioComponentType.MusicPlayer)
                        .Select(device => device.Id)
                        .Distinct()
                        .ToArray();

                    return PresetTriggerRegistration.ForSpecificComponents(trigger, registrationIds);
                }

                var componentManager = _serviceProvider.GetRequiredService<IAudioComponentManager>();
                var capabilities = _serviceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();

                // Unlike the action registrations, this filter does not require Connected status:
                // any active component with the watched capability qualifies. A device-state
                // trigger that the switch does not name falls to false and gets an empty component
                // list.
                var stateChangedComponentIds = componentManager.ActiveComponents.Where(component =>
                {
                    var componentCapabilities = capabilities.GetCapabilitiesFor(component);
                    return trigger switch
                    {
                        PowerStateChangedPresetTrigger => componentCapabilities.HasCapability<IPowerControlCapability>(),
                        PlaybackStateChangedPresetTrigger or PlaybackInactivePresetTrigger => componentCapabilities.HasCapability<INowPlayingUpdatesCapability>(),
                        MuteStateChangedPresetTrigger => componentCapabilities.HasCapability<IVolumeControlCapability>(),
                        DeviceGroupChangedPresetTrigger => componentCapabilities.HasCapability<IDeviceGroupStatusCapability>(),
                        _ => false
                    };
                })
                .Select(component => component.Id)
                .ToArray();

                return PresetTriggerRegistration.ForSpecificComponents(trigger, stateChangedComponentIds);
            }

            // Default: Category-based matching
            return PresetTriggerRegistration.ForCategory(trigger);
        }

        /// <summary>
        /// Maps a stored trigger Type to a settings view model and control, in the same way as
        /// CreateControlForPresetAction. It returns false with null outputs for unknown types, and
        /// First throws if no trigger service has the stored Id.
        /// </summary>
        public bool CreateControlForPresetTrigger(PresetTriggerSettings triggerSettings,
                                                  out PresetTriggerSettingsViewModel? settingsViewModel,
                                                  out UserControl? settingsControl)
        {
            // Device triggers recognised by PresetTriggerMonitorService, along with the
            // active-device and Windows session triggers, all share the state trigger view model
            // and control.
            if (PresetTriggerMonitorService.IsDeviceTrigger(triggerSettings.Type) ||
                triggerSettings.Type == "ActiveDeviceChangedPresetTrigger" ||
                triggerSettings.Type == "WindowsSessionPresetTrigger")
            {
                var trigger = _serviceProvider.GetServices<IPresetTrigger>().First(item => item.Id == triggerSettings.Type);
                settingsViewModel = ActivatorUtilities.CreateInstance<StatePresetTriggerSettingsViewModel>(_serviceProvider, trigger, triggerSettings);
                settingsControl = new StatePresetTriggerSettingsControl();

                return true;
            }

            if (triggerSettings.Type == "ScheduledTimePresetTrigger")
            {
                var trigger = _serviceProvider.GetServices<IPresetTrigger>().First(item => item.Id == triggerSettings.Type);
                // The scheduled view model is built directly with new, so it receives only the
                // trigger and its settings from this method.
                settingsViewModel = new ScheduledPresetTriggerSettingsViewModel(trigger, triggerSettings);
                settingsControl = new ScheduledPresetTriggerSettingsControl();

                return true;
            }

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

        /// <summary>
        /// The helpers below follow the action helpers: find the trigger by the stored Type, then
        /// let ActivatorUtilities supply the other constructor parameters from the container.
        /// </summary>
        private InputSourceChangedPresetTriggerSettingsViewModel CreateInputSourceChangedTriggerSettingsViewModel(PresetTriggerSettings triggerSettings)
        {
            var trigger = _serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
            return ActivatorUtilities.CreateInstance<InputSourceChangedPresetTriggerSettingsViewModel>(_serviceProvider, trigger, triggerSettings);
        }

        private ProgramStartupPresetTriggerSettingsViewModel CreateProgramStartupTriggerSettingsViewModel(PresetTriggerSettings triggerSettings)
        {
            var trigger = _serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
            return ActivatorUtilities.CreateInstance<ProgramStartupPresetTriggerSettingsViewModel>(_serviceProvider, trigger, triggerSettings);
        }

        private ProgramShutdownPresetTriggerSettingsViewModel CreateProgramShutdownTriggerSettingsViewModel(PresetTriggerSettings triggerSettings)
        {
            var trigger = _serviceProvider.GetServices<IPresetTrigger>().First(t => t.Id == triggerSettings.Type);
            return ActivatorUtilities.CreateInstance<ProgramShutdownPresetTriggerSettingsViewModel>(_serviceProvider, trigger, triggerSettings);
        }
    }
}
