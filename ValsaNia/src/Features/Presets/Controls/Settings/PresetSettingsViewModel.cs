/*
 * Backs the editing screen for a single preset. LoadPreset copies a Preset's name, actions and
 * triggers into observable lists of items, each built by the first provider that accepts its
 * settings entry, and Hide clears them again. Each edit mutates the held Preset, passes it to
 * IPresetsService.UpdatePreset and then raises PresetSaved: renaming, adding, removing or
 * reordering actions, adding or removing triggers, or a provider view model raising
 * SettingsChanged. Hotkeys are kept in the hotkey configuration service under a key built from the
 * preset id, not on the preset itself. Registry update notifications refresh the audio component
 * shown on loaded items, and most commands do nothing until LoadPreset has supplied a preset.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.Presets.Controls.Settings.PresetActions;
using ValsaNia.Utilities;
using ModifierKeys = ValsaNia.Contracts.Features.Commands.ModifierKeys;

#nullable enable
namespace ValsaNia.Features.Presets.Controls.Settings
{
    /// <summary>
    /// Listens for audio component registry updates so the component shown on each action and
    /// trigger item can follow registration changes while the screen is open.
    /// </summary>
    internal class PresetSettingsViewModel : BaseViewModel, INotificationListner<AudioComponentRegistryUpdateNotification>
    {
        #region Fields

        /// <summary>
        /// Saves the preset after each edit and runs single actions when they are tried from the
        /// editor.
        /// </summary>
        private readonly IPresetsService _PresetsService;

        /// <summary>
        /// CreatePresetActionItem and the add dialog consult these providers in this order, and the
        /// first one to accept a settings entry supplies its view model and control.
        /// </summary>
        private readonly IProvidePresetActions[] _PresetActionProviders;

        /// <summary>
        /// Trigger counterpart of the action providers, used by CreatePresetTriggerItem and the add
        /// trigger dialog in the same first-match way.
        /// </summary>
        private readonly IProvidePresetTriggers[] _PresetTriggerProviders;

        private readonly IAudioComponentRegistry _audioComponentRegistry;

        private readonly IAudioComponentManager _audioComponentManager;

        private readonly IHotkeyConfigurationService _hotkeyConfigurationService;

        private readonly INotificationService _notifications;

        private readonly IDispatcherService _dispatcher;

        /// <summary>
        /// Preset being edited, or null while hidden; edits change this instance in place before it
        /// is handed to UpdatePreset.
        /// </summary>
        private Preset? _Preset;

        private bool _isVisible;

        /// <summary>
        /// True only inside LoadPreset, so SavePresetInfo does not write the preset back while it
        /// is being populated.
        /// </summary>
        private bool _isLoading;

        private string _name = string.Empty;

        private bool _hasHotkey;

        /// <summary>
        /// Shown until LoadHotkeyInfo finds a binding with a hotkey for this preset.
        /// </summary>
        private string _hotkeyDisplayString = "Not set";

        #endregion

        #region Constructor

        public PresetSettingsViewModel(
            IPresetsService PresetsService,
            IEnumerable<IProvidePresetActions> PresetActionProviders,
            IEnumerable<IProvidePresetTriggers> PresetTriggerProviders,
            IAudioComponentRegistry audioComponentRegistry,
            IAudioComponentManager audioComponentManager,
            IHotkeyConfigurationService hotkeyConfigurationService,
            INotificationService notifications,
            IDispatcherService dispatcher)
        {
            _PresetsService = PresetsService;
            // ToArray reads the injected sequences once, so every later lookup sees the same
            // providers in the same order.
            _PresetActionProviders = PresetActionProviders.ToArray();
            _PresetTriggerProviders = PresetTriggerProviders.ToArray();
            _audioComponentRegistry = audioComponentRegistry;
            _audioComponentManager = audioComponentManager;
            _hotkeyConfigurationService = hotkeyConfigurationService;
            _notifications = notifications;
            _dispatcher = dispatcher;

            // Registers this instance so HandleNotification runs when the audio component registry
            // changes.
            _notifications.RegisterListener(this, true);

            BackCommand = new RelayCommand(_ => RequestNavigateBack());
            AddActionCommand = new RelayCommand(_ => ExecuteAddAction());
            // A parameter that is not a PresetActionItem becomes null through the as cast, and
            // every action handler then returns without doing anything.
            RemoveActionCommand = new RelayCommand(param => ExecuteRemoveAction(param as PresetActionItem));
            // The move commands pass a direction of -1 or +1, which ExecuteMoveAction adds to the
            // item's current index.
            MoveActionUpCommand = new RelayCommand(param => ExecuteMoveAction(param as PresetActionItem, -1));
            MoveActionDownCommand = new RelayCommand(param => ExecuteMoveAction(param as PresetActionItem, 1));
            ExecuteActionCommand = new RelayCommand(param => ExecuteAction(param as PresetActionItem));
            ToggleActionExpandedCommand = new RelayCommand(param => ToggleActionExpanded(param as PresetActionItem));
            ClearHotkeyCommand = new RelayCommand(_ => ClearHotkey());

            AddTriggerCommand = new RelayCommand(_ => ExecuteAddTrigger());
            RemoveTriggerCommand = new RelayCommand(param => ExecuteRemoveTrigger(param as PresetTriggerItem));
        }

        #endregion

        #region INotificationListner Implementation

        /// <summary>
        /// Builds one lookup of all current registrations keyed by Id and gives each action and
        /// trigger item the fresh registration for its component; items whose id is no longer
        /// registered keep their old data. ToDictionary throws if two registrations share an Id.
        /// </summary>
        public Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
        {
            var registrationLookup = _audioComponentRegistry.GetAllRegistrations()
                .ToDictionary(registration => registration.Id);

            foreach (var item in PresetActions)
            {
                RefreshAudioComponentItem(item.AudioComponent, registrationLookup);

                // The select-audio-component settings view model keeps its own component list, so
                // it is also told to reload it.
                if (item.SettingsViewModel is SelectAudioComponentPresetActionSettingsViewModel settingsViewModel)
                {
                    settingsViewModel.RefreshAudioComponents();
                }
            }

            foreach (var triggerItem in PresetTriggers)
            {
                RefreshAudioComponentItem(triggerItem.AudioComponent, registrationLookup);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing for items without an audio component, or whose id is missing from the
        /// lookup.
        /// </summary>
        private static void RefreshAudioComponentItem(
            CompactAudioComponentItem? item,
            IReadOnlyDictionary<string, AudioComponentRegistration> registrationsById)
        {
            if (item is not null && registrationsById.TryGetValue(item.Id, out var registration))
            {
                item.RefreshRegistration(registration);
            }
        }

        #endregion

        #region Properties

        public ObservableCollection<PresetActionItem> PresetActions { get; } = [];

        public string Name
        {
            get => _name;
            set
            {
                // The save and PresetNameChanged happen only when SetField reports a change, so
                // assigning the same name again writes nothing.
                if (SetField(ref _name, value))
                {
                    SavePresetInfo();
                    PresetNameChanged?.Invoke(this, _name);
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            private set
            {
                // VisibilityChanged fires only on an actual change, so loading another preset
                // while already visible does not raise it.
                if (SetField(ref _isVisible, value))
                {
                    VisibilityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string HotkeyDisplayString
        {
            get => _hotkeyDisplayString;
            private set => SetField(ref _hotkeyDisplayString, value);
        }

        public bool HasHotkey
        {
            get => _hasHotkey;
            private set => SetField(ref _hasHotkey, value);
        }

        #endregion

        #region Commands

        public ICommand BackCommand { get; }

        public ICommand AddActionCommand { get; }

        public ICommand RemoveActionCommand { get; }

        public ICommand MoveActionUpCommand { get; }

        public ICommand MoveActionDownCommand { get; }

        public ICommand ExecuteActionCommand { get; }

        public ICommand ToggleActionExpandedCommand { get; }

        public ICommand ClearHotkeyCommand { get; }

        #endregion

        #region Events

        public event EventHandler? NavigateBackRequested;

        public event EventHandler? VisibilityChanged;

        /// <summary>
        /// Raised after each change written through UpdatePreset, and also after hotkey binding
        /// changes, which are stored outside the preset.
        /// </summary>
        public event EventHandler? PresetSaved;

        public event EventHandler<string>? PresetNameChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes _name directly and raises PropertyChanged by hand, so the Name setter, with its
        /// save and PresetNameChanged event, is skipped. _isLoading blocks SavePresetInfo until the
        /// finally block, even if loading throws. IsVisible turns true only after both lists are
        /// filled, and the hotkey is looked up last because its key needs _Preset.
        /// </summary>
        public void LoadPreset(Preset Preset)
        {
            _isLoading = true;

            try
            {
                _Preset = Preset;
                _name = Preset.Name;

                OnPropertyChanged(nameof(Name));

                LoadPresetActions();
                LoadPresetTriggers();

                IsVisible = true;

                LoadHotkeyInfo();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Clearing _Preset makes the edit commands and hotkey methods return early until the next
        /// LoadPreset; the lists are emptied without saving anything.
        /// </summary>
        public void Hide()
        {
            IsVisible = false;
            _Preset = null;
            PresetActions.Clear();
            PresetTriggers.Clear();
        }

        /// <summary>
        /// Places an item at a chosen position. An item not in the list, or already at newIndex,
        /// changes nothing; otherwise the list is moved and every item's Order renumbered from zero
        /// before saving.
        /// </summary>
        public void MoveActionToIndex(PresetActionItem item, int newIndex)
        {
            if (_Preset is null)
                return;

            var currentIndex = PresetActions.IndexOf(item);
            if (currentIndex < 0 || currentIndex == newIndex)
                return;

            PresetActions.Move(currentIndex, newIndex);
            ReorderAndSaveActions();
        }

        #endregion

        #region Private Methods

        private void LoadPresetActions()
        {
            PresetActions.Clear();

            if (_Preset is null)
                return;

            // Items appear in ascending Order. Settings that no provider accepts stay in the
            // preset's Actions but get no item, so they are neither shown nor renumbered here.
            foreach (var actionSettings in _Preset.Actions.OrderBy(a => a.Order))
            {
                var item = CreatePresetActionItem(actionSettings);
                if (item is not null)
                {
                    PresetActions.Add(item);
                }
            }
        }

        private PresetActionItem? CreatePresetActionItem(PresetActionSettings settings)
        {
            // The first provider whose CreateControlForPresetAction returns true wins; its view
            // model is subscribed so later settings edits save the whole preset.
            foreach (var provider in _PresetActionProviders)
            {
                if (provider.CreateControlForPresetAction(settings, out var settingsViewModel, out var settingsControl))
                {
                    var action = settingsViewModel.PresetAction;
                    var audioComponentItem = CreateAudioComponentItem(action, settings);

                    settingsViewModel.SettingsChanged += OnActionSettingsChanged;

                    return new PresetActionItem(action, settings, settingsViewModel, settingsControl, audioComponentItem);
                }
            }

            return null;
        }

        private CompactAudioComponentItem? CreateAudioComponentItem(IPresetAction PresetAction, PresetActionSettings settings)
        {
            // Only actions tied to one audio component get a compact component item; the id read
            // from the settings must match a current registration.
            if (PresetAction is not IAudioComponentSpecificPresetAction audioComponentAction)
                return null;

            try
            {
                var componentId = audioComponentAction.GetAudioComponentId(settings);
                var registration = _audioComponentRegistry.FindRegistrationById(componentId);

                if (registration is null)
                    return null;

                var item = new CompactAudioComponentItem(registration);

                // Initialize with current component status
                var component = _audioComponentManager.ActiveComponents
                    .FirstOrDefault(c => c.Id == registration.Id);

                // A registered component that is not among the active components keeps the item's
                // initial status.
                if (component is not null)
                {
                    item.UpdateStatus(component.Status);
                }

                return item;
            }
            catch
            {
                // Any failure reading the id or finding the registration leaves the action without
                // a component display rather than losing the whole item.
                return null;
            }
        }

        private void OnActionSettingsChanged(object? sender, EventArgs e)
        {
            SavePreset();
        }

        private void ExecuteAddAction()
        {
            if (_Preset is null)
                return;

            // Build string representations of existing actions for duplicate checking
            // Format: "ActionType" or "ActionType:AudioComponentId"
            var existingRepresentations = PresetActions
                .Select(a => a.Settings.Parameters.TryGetValue("AudioComponentId", out var id)
                    ? $"{a.ActionType}:{id}"
                    : a.ActionType)
                .ToArray();

            // The using declaration disposes the dialog view model when this method returns, which
            // is after the modal dialog has closed.
            using var dialogViewModel = new AddPresetActionDialogViewModel();
            dialogViewModel.MonitorChanges(_notifications, _dispatcher);
            // The dialog gets the existing entries in the form described above: an item of type T
            // whose parameters hold AudioComponentId c1 becomes T:c1, and one without that
            // parameter is just T.
            dialogViewModel.LoadAvailableActions(_PresetActionProviders, existingRepresentations, _audioComponentRegistry, _audioComponentManager);

            // The owner is the application's currently active window, or the main window when none
            // is active.
            var dialog = new AddPresetActionDialog
            {
                DataContext = dialogViewModel,
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow,
            };

            // Nothing changes unless the dialog returns true and an action was selected.
            if (dialog.ShowDialog() == true && dialog.SelectedAction is not null)
            {
                var selectedAction = dialog.SelectedAction;

                // The new id is a GUID without hyphens, and the Order equals the current item
                // count so the action is appended; with three items shown it gets Order 3.
                var actionSettings = new PresetActionSettings(
                    Guid.NewGuid().ToString("N"),
                    selectedAction.PresetAction.Id,
                    PresetActions.Count);

                // For audio component actions, set the audio component ID directly in the parameter
                if (selectedAction.AudioComponentId is not null)
                {
                    actionSettings.Parameters["AudioComponentId"] = selectedAction.AudioComponentId;
                }

                // The preset is saved before the item is built, so if no provider accepts the new
                // settings they are stored but not shown.
                _Preset.Actions.Add(actionSettings);
                _PresetsService.UpdatePreset(_Preset);

                var item = CreatePresetActionItem(actionSettings);
                if (item is not null)
                {
                    PresetActions.Add(item);
                }

                PresetSaved?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ExecuteRemoveAction(PresetActionItem? item)
        {
            if (item is null || _Preset is null)
                return;

            // Removes the item from both the view list and the stored preset, then renumbers;
            // orders 0, 1, 2 with the middle one removed become 0, 1.
            PresetActions.Remove(item);
            _Preset.Actions.Remove(item.Settings);
            ReorderAndSaveActions();
        }

        private void ExecuteMoveAction(PresetActionItem? item, int direction)
        {
            if (item is null || _Preset is null)
                return;

            var currentIndex = PresetActions.IndexOf(item);
            var newIndex = currentIndex + direction;

            // Moves past either end are ignored: the first item with -1 gives index -1, and the
            // last item with +1 gives Count.
            if (newIndex < 0 || newIndex >= PresetActions.Count)
                return;

            PresetActions.Move(currentIndex, newIndex);
            ReorderAndSaveActions();
        }

        private async void ExecuteAction(PresetActionItem? item)
        {
            if (item is null)
                return;

            // Wraps only this action's settings in a temporary preset that this method never
            // passes to UpdatePreset, so trying an action leaves the stored presets unchanged.
            var Preset = new Preset(
                "dummy",
                "Dummy Preset",
                [item.Settings],
                null);

            var result = await _PresetsService.ExecutePreset(Preset);
            // Errors in the execution result are reported under the action's display name.
            PresetExecutionErrorDialog.ShowIfErrors(result, item.DisplayName);
        }

        private void ToggleActionExpanded(PresetActionItem? item)
        {
            if (item is null)
                return;

            item.IsExpanded = !item.IsExpanded;
        }

        private void ReorderAndSaveActions()
        {
            if (_Preset is null)
                return;

            // Order is rewritten from list position, giving 0 to Count-1 with no gaps, before the
            // preset is saved.
            for (var i = 0; i < PresetActions.Count; i++)
            {
                PresetActions[i].Order = i;
            }

            _PresetsService.UpdatePreset(_Preset);
            PresetSaved?.Invoke(this, EventArgs.Empty);
        }

        private void SavePresetInfo()
        {
            // Skipped while loading and while hidden; otherwise the new name is copied into the
            // preset before saving.
            if (_isLoading || _Preset is null)
                return;

            _Preset.Name = Name;
            _PresetsService.UpdatePreset(_Preset);
            PresetSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs when a provider's settings view model reports a change and saves the held preset as
        /// it stands, without renumbering.
        /// </summary>
        private void SavePreset()
        {
            if (_Preset is null)
                return;

            _PresetsService.UpdatePreset(_Preset);
            PresetSaved?.Invoke(this, EventArgs.Empty);
        }

        private void RequestNavigateBack()
        {
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the hotkey command key from the preset id, e.g. ActivatePresetHotKey:p1 for id
        /// p1, which must equal a binding's Command.Key for LoadHotkeyInfo to find it. Returns null
        /// while no preset is loaded.
        /// </summary>
        private string? GetPresetHotkeyCommandKey()
        {
            if (_Preset is null)
                return null;

            return $"ActivatePresetHotKey:{_Preset.Id}";
        }

        private void LoadHotkeyInfo()
        {
            var commandKey = GetPresetHotkeyCommandKey();
            if (commandKey is null)
            {
                HotkeyDisplayString = "Not set";
                HasHotkey = false;
                return;
            }

            // The first binding with the matching key is used; a missing binding and a binding
            // without a hotkey both show Not set.
            var bindings = _hotkeyConfigurationService.GetBindings();
            var binding = bindings.FirstOrDefault(b => b.Command.Key == commandKey);

            if (binding is not null && binding.HasHotkey)
            {
                HotkeyDisplayString = binding.DisplayString;
                HasHotkey = true;
            }
            else
            {
                HotkeyDisplayString = "Not set";
                HasHotkey = false;
            }
        }

        private void ClearHotkey()
        {
            var commandKey = GetPresetHotkeyCommandKey();
            if (commandKey is null)
                return;

            // The binding changes in the hotkey service, not on the preset, and the display is
            // then reread from that service.
            _hotkeyConfigurationService.ClearBinding(commandKey);
            LoadHotkeyInfo();
            PresetSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the given modifier and virtual key combination as this preset's hotkey and
        /// refreshes the display; ignored while no preset is loaded.
        /// </summary>
        public void OnRecordKey(ModifierKeys modifiers, uint virtualKey)
        {
            var commandKey = GetPresetHotkeyCommandKey();
            if (commandKey is null)
                return;

            _hotkeyConfigurationService.UpdateBinding(commandKey, modifiers, virtualKey);
            LoadHotkeyInfo();
            PresetSaved?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Preset Triggers

        public ObservableCollection<PresetTriggerItem> PresetTriggers { get; } = [];

        public ICommand AddTriggerCommand { get; }

        public ICommand RemoveTriggerCommand { get; }

        private void LoadPresetTriggers()
        {
            PresetTriggers.Clear();

            if (_Preset is null)
                return;

            // Triggers are not sorted and keep the order of the preset's Triggers list; settings
            // no provider accepts are skipped as with actions.
            foreach (var triggerSettings in _Preset.Triggers)
            {
                var item = CreatePresetTriggerItem(triggerSettings);
                if (item is not null)
                {
                    PresetTriggers.Add(item);
                }
            }
        }

        private PresetTriggerItem? CreatePresetTriggerItem(PresetTriggerSettings settings)
        {
            foreach (var provider in _PresetTriggerProviders)
            {
                // Same first-match provider rule as for actions, and trigger settings edits
                // likewise save the whole preset.
                if (provider.CreateControlForPresetTrigger(settings, out var settingsViewModel, out var settingsControl))
                {
                    var presetTrigger = settingsViewModel.PresetTrigger;
                    var audioComponentItem = CreateTriggerAudioComponentItem(presetTrigger, settings);

                    settingsViewModel.SettingsChanged += OnTriggerSettingsChanged;

                    return new PresetTriggerItem(presetTrigger, settings, settingsViewModel, settingsControl, audioComponentItem);
                }
            }

            return null;
        }

        private CompactAudioComponentItem? CreateTriggerAudioComponentItem(IPresetTrigger presetTrigger, PresetTriggerSettings settings)
        {
            // Mirrors CreateAudioComponentItem for triggers: only component-specific triggers get
            // an item, and any exception yields null.
            if (presetTrigger is not IAudioComponentSpecificPresetTrigger audioComponentTrigger)
                return null;

            try
            {
                var componentId = audioComponentTrigger.GetAudioComponentId(settings);
                var registration = _audioComponentRegistry.FindRegistrationById(componentId);

                if (registration is null)
                    return null;

                var item = new CompactAudioComponentItem(registration);

                // Initialize with current component status
                var component = _audioComponentManager.ActiveComponents
                    .FirstOrDefault(c => c.Id == registration.Id);

                if (component is not null)
                {
                    item.UpdateStatus(component.Status);
                }

                return item;
            }
            catch
            {
                return null;
            }
        }

        private void OnTriggerSettingsChanged(object? sender, EventArgs e)
        {
            SavePreset();
        }

        private void ExecuteAddTrigger()
        {
            if (_Preset is null)
                return;

            // Build string representations of existing triggers for duplicate checking
            var existingRepresentations = PresetTriggers
                .Select(t => t.Settings.Parameters.TryGetValue("AudioComponentId", out var id)
                    ? $"{t.TriggerType}:{id}"
                    : t.TriggerType)
                .ToArray();

            var dialogViewModel = new AddPresetTriggerDialogViewModel();
            // Existing triggers are passed as TriggerType or TriggerType:AudioComponentId strings,
            // such as T:c1, built the same way as for actions.
            dialogViewModel.LoadAvailableTriggers(_PresetTriggerProviders, existingRepresentations, _audioComponentRegistry, _audioComponentManager);

            var dialog = new AddPresetTriggerDialog
            {
                DataContext = dialogViewModel,
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow,
            };

            if (dialog.ShowDialog() == true && dialog.SelectedTrigger is not null)
            {
                var selectedTrigger = dialog.SelectedTrigger;

                // The new trigger gets a fresh hyphen-free GUID id and, unlike an action, no
                // position value.
                var triggerSettings = new PresetTriggerSettings(
                    Guid.NewGuid().ToString("N"),
                    selectedTrigger.PresetTrigger.Id);

                // For audio component triggers, set the audio component ID directly in the parameter
                if (selectedTrigger.AudioComponentId is not null)
                {
                    triggerSettings.Parameters["AudioComponentId"] = selectedTrigger.AudioComponentId;
                }

                // Here the item is built before saving, but as with actions the settings are
                // stored even if no provider accepts them.
                _Preset.Triggers.Add(triggerSettings);

                var item = CreatePresetTriggerItem(triggerSettings);
                if (item is not null)
                {
                    PresetTriggers.Add(item);
                }

                _PresetsService.UpdatePreset(_Preset);
                PresetSaved?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ExecuteRemoveTrigger(PresetTriggerItem? item)
        {
            if (item is null || _Preset is null)
                return;

            // No renumbering follows removal, since triggers carry no position here.
            PresetTriggers.Remove(item);
            _Preset.Triggers.Remove(item.Settings);
            _PresetsService.UpdatePreset(_Preset);
            PresetSaved?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
