/*
 * Backs the editor for a single scene. LoadScene copies the scene's name, builds one row per
 * stored action through the injected action providers, shows the editor and reads its hotkey
 * binding; Hide drops all of that again. Renaming, adding, removing and reordering actions, as
 * well as changes raised by an action's own view model, all write into the same Scene object and
 * pass it to the scenes service. While a hotkey is being recorded, UpdateRecordingModifiers only
 * changes the prompt text, and OnRecordKey stores the binding, ends recording and rereads the
 * display. Events tell the host when to navigate back, swap panels, refresh its list or relabel
 * its breadcrumb.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Scenes;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Scenes.Controls.Settings
{
    internal class SceneSettingsViewModel : BaseViewModel
    {
        private readonly IScenesService _scenesService;
        /// <summary>
        /// Providers are copied into an array so the injected sequence is enumerated only once.
        /// Each provider is asked in turn to build a control for an action, and the whole set is
        /// also handed to the add-action dialog.
        /// </summary>
        private readonly IProvideSceneActions[] _sceneActionProviders;
        private readonly IAudioComponentRegistry _audioComponentRegistry;
        private readonly IAudioComponentManager _audioComponentManager;
        private readonly IHotkeyConfigurationService _hotkeyConfigurationService;

        /// <summary>
        /// The scene being edited, or null while the editor is hidden. The add, remove, move and
        /// save paths all return early when it is null.
        /// </summary>
        private Scene? _scene;
        private bool _isVisible;
        /// <summary>
        /// Set only inside LoadScene, so that SaveSceneInfo does not write the scene back while it
        /// is being loaded.
        /// </summary>
        private bool _isLoading;
        private bool _hasHotkey;
        private bool _isRecordingHotkey;
        private string _name = string.Empty;
        /// <summary>
        /// Text shown when the scene has no bound hotkey. LoadHotkeyInfo resets the display to this
        /// same text.
        /// </summary>
        private string _hotkeyDisplayString = "Not set";
        private string _recordingDisplayText = "Press a key combination...";

        public ObservableCollection<SceneActionItem> SceneActions { get; } = new();

        public SceneSettingsViewModel(
            IScenesService scenesService,
            IEnumerable<IProvideSceneActions> sceneActionProviders,
            IAudioComponentRegistry audioComponentRegistry,
            IAudioComponentManager audioComponentManager,
            IHotkeyConfigurationService hotkeyConfigurationService)
        {
            _scenesService = scenesService;
            _sceneActionProviders = sceneActionProviders.ToArray();
            _audioComponentRegistry = audioComponentRegistry;
            _audioComponentManager = audioComponentManager;
            _hotkeyConfigurationService = hotkeyConfigurationService;

            BackCommand = new RelayCommand(_ => RequestNavigateBack());
            AddActionCommand = new RelayCommand(_ => ExecuteAddAction());
            // The item commands take the row as their parameter. A parameter that is not a
            // SceneActionItem becomes null, and the handler then does nothing.
            RemoveActionCommand = new RelayCommand(param => ExecuteRemoveAction(param as SceneActionItem));
            MoveActionUpCommand = new RelayCommand(param => ExecuteMoveAction(param as SceneActionItem, -1));
            MoveActionDownCommand = new RelayCommand(param => ExecuteMoveAction(param as SceneActionItem, 1));
            ExecuteActionCommand = new RelayCommand(param => ExecuteAction(param as SceneActionItem));
            ToggleActionExpandedCommand = new RelayCommand(param => ToggleActionExpanded(param as SceneActionItem));
            ClearHotkeyCommand = new RelayCommand(_ => ClearHotkey());
            StartRecordHotkeyCommand = new RelayCommand(_ => StartRecordingHotkey());
            CancelRecordHotkeyCommand = new RelayCommand(_ => CancelRecordingHotkey());
        }

        public string Name
        {
            get => _name;
            set
            {
                // Only when SetField reports a change is the scene saved and SceneNameChanged
                // raised, so assigning the same name again has no effect.
                if (SetField(ref _name, value))
                {
                    SaveSceneInfo();
                    SceneNameChanged?.Invoke(this, _name);
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            private set
            {
                // VisibilityChanged lets the hosting card swap between the scene list and this
                // panel. It fires only when SetField reports that the value actually flipped.
                if (SetField(ref _isVisible, value))
                {
                    VisibilityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        // Commands
        public ICommand BackCommand { get; }
        public ICommand AddActionCommand { get; }
        public ICommand RemoveActionCommand { get; }
        public ICommand MoveActionUpCommand { get; }
        public ICommand MoveActionDownCommand { get; }
        public ICommand ExecuteActionCommand { get; }
        public ICommand ToggleActionExpandedCommand { get; }
        public ICommand ClearHotkeyCommand { get; }
        public ICommand StartRecordHotkeyCommand { get; }
        public ICommand CancelRecordHotkeyCommand { get; }

        // Hotkey properties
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

        public bool IsRecordingHotkey
        {
            get => _isRecordingHotkey;
            private set => SetField(ref _isRecordingHotkey, value);
        }

        public string RecordingDisplayText
        {
            get => _recordingDisplayText;
            private set => SetField(ref _recordingDisplayText, value);
        }

        public event EventHandler? NavigateBackRequested;
        public event EventHandler? VisibilityChanged;
        public event EventHandler? SceneSaved;
        public event EventHandler<string>? SceneNameChanged;

        public void LoadScene(Scene scene)
        {
            // The flag is cleared in finally, so a failure while building action rows cannot leave
            // later renames permanently unsaved.
            _isLoading = true;
            try
            {
                _scene = scene;
                // The backing field is written directly and the change is announced by hand. This
                // keeps loading from triggering the Name setter's save and SceneNameChanged.
                _name = scene.Name;
                OnPropertyChanged(nameof(Name));

                LoadSceneActions();
                // Visibility is raised only after the rows are built, so the panel appears with
                // its action list already filled.
                IsVisible = true;
                LoadHotkeyInfo();
            }
            finally
            {
                _isLoading = false;
            }
        }

        public void Hide()
        {
            // IsVisible goes false first, so listeners see the panel hidden before the scene and
            // its rows are dropped.
            IsVisible = false;
            _scene = null;
            SceneActions.Clear();
        }

        public void MoveActionToIndex(SceneActionItem item, int newIndex)
        {
            if (_scene == null) return;

            var currentIndex = SceneActions.IndexOf(item);
            // An item that is not in the list (index -1) or a move onto its own slot changes
            // nothing and saves nothing.
            if (currentIndex < 0 || currentIndex == newIndex) return;

            SceneActions.Move(currentIndex, newIndex);
            ReorderAndSaveActions();
        }

        private void LoadSceneActions()
        {
            SceneActions.Clear();
            if (_scene == null) return;

            // Rows are built in ascending Order; for example, stored actions with Order 2, 0, 1
            // are shown as 0, 1, 2.
            foreach (var actionSettings in _scene.Actions.OrderBy(a => a.Order))
            {
                var actionItem = CreateSceneActionItem(actionSettings);
                // Settings that no provider recognises are skipped rather than shown.
                if (actionItem != null)
                {
                    SceneActions.Add(actionItem);
                }
            }
        }

        private SceneActionItem? CreateSceneActionItem(SceneActionSettings settings)
        {
            foreach (var provider in _sceneActionProviders)
            {
                // The first provider that accepts the settings wins, and later providers are not
                // asked.
                if (provider.CreateControlForSceneAction(
                    settings,
                    out var viewModel,
                    out var control))
                {
                    var sceneAction = viewModel.SceneAction;
                    var audioComponentItem = CreateAudioComponentItem(sceneAction, settings);
                    // Any change reported by the action's own view model saves the whole scene
                    // through OnActionSettingsChanged.
                    viewModel.SettingsChanged += OnActionSettingsChanged;
                    return new SceneActionItem(sceneAction, settings, viewModel, control, audioComponentItem);
                }
            }

            return null;
        }

        private CompactAudioComponentItem? CreateAudioComponentItem(ISceneAction sceneAction, SceneActionSettings settings)
        {
            // Only actions tied to one audio component get a compact component item; every other
            // action returns null here.
            if (sceneAction is not IAudioComponentSpecificSceneAction audioAction)
                return null;

            try
            {
                var componentId = audioAction.GetAudioComponentId(settings);
                var registration = _audioComponentRegistry.FindRegistrationById(componentId);
                var actionItem = new CompactAudioComponentItem(registration);

                // Sync with current component status
                var activeComponent = _audioComponentManager.ActiveComponents
                    .FirstOrDefault(c => c.Id == registration.Id);
                if (activeComponent != null)
                {
                    actionItem.UpdateStatus(activeComponent.Status);
                }

                return actionItem;
            }
            catch
            {
                return null;
            }
        }

        private void OnActionSettingsChanged(object? sender, EventArgs e)
        {
            SaveScene();
        }

        private void ExecuteAddAction()
        {
            if (_scene == null) return;

            // Each key records what the scene already contains: the action type alone, or the type
            // and component id joined by a colon when an AudioComponentId parameter exists. For
            // example, type T with component c7 gives "T:c7".
            var usedActionTypes = SceneActions.Select(a =>
            {
                if (a.Settings.Parameters.TryGetValue("AudioComponentId", out var componentId))
                    return $"{a.ActionType}:{componentId}";
                return a.ActionType;
            }).ToArray();
            var dialogViewModel = new AddSceneActionDialogViewModel();
            dialogViewModel.LoadAvailableActions(_sceneActionProviders, usedActionTypes, _audioComponentRegistry, _audioComponentManager);

            // The dialog is owned by whichever application window is active, falling back to the
            // main window when none is.
            var activeWindow = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

            var dialog = new AddSceneActionDialog
            {
                DataContext = dialogViewModel,
                Owner = activeWindow
            };

            // Only a true result from ShowDialog adds anything; a false or null result leaves the
            // scene untouched.
            if (dialog.ShowDialog() == true)
            {
                var action = dialog.SelectedAction;
                if (action != null)
                {
                    // Create new action settings and add to scene
                    var actionSettings = new SceneActionSettings
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Type = action.SceneAction.Id,
                        Order = SceneActions.Count
                    };

                    if (action.AudioComponentId != null)
                    {
                        actionSettings.Parameters["AudioComponentId"] = action.AudioComponentId;
                    }

                    // The settings are added to the scene and saved before the row is built, so
                    // the row is appended only after the stored action exists.
                    _scene.Actions.Add(actionSettings);
                    _scenesService.UpdateScene(_scene);

                    // Create UI item for the new action
                    var actionItem = CreateSceneActionItem(actionSettings);
                    if (actionItem != null)
                    {
                        SceneActions.Add(actionItem);
                    }
                }
            }
        }

        private void ExecuteRemoveAction(SceneActionItem? item)
        {
            if (item == null || _scene == null) return;

            // The row and its settings are removed together, and the remaining rows are then
            // renumbered. For example, removing the middle of 0, 1, 2 leaves 0, 1.
            SceneActions.Remove(item);
            _scene.Actions.Remove(item.Settings);
            ReorderAndSaveActions();
        }

        private void ExecuteMoveAction(SceneActionItem? item, int direction)
        {
            if (item == null || _scene == null) return;

            var currentIndex = SceneActions.IndexOf(item);
            var newIndex = currentIndex + direction;

            // Moves past either end are ignored: Up on the first row gives -1 and Down on the last
            // row gives Count, and both are rejected.
            if (newIndex < 0 || newIndex >= SceneActions.Count) return;

            SceneActions.Move(currentIndex, newIndex);
            ReorderAndSaveActions();
        }

        /// <summary>
        /// Declared async void because it is started from a command. The result is shown only after
        /// the scenes service has finished.
        /// </summary>
        private async void ExecuteAction(SceneActionItem? item)
        {
            if (item == null) return;

            // A throwaway scene holding only this action's settings lets the scenes service run
            // that single action without touching the scene being edited.
            var tempScene = new Scene("dummy", "Dummy Scene", new[] { item.Settings });
            var errors = await _scenesService.ExecuteScene(tempScene);
            // Any returned errors are shown under the action's display name.
            SceneExecutionErrorDialog.ShowIfErrors(errors, item.DisplayName);
        }

        private void ToggleActionExpanded(SceneActionItem? item)
        {
            if (item == null) return;
            item.IsExpanded = !item.IsExpanded;
        }

        private void ReorderAndSaveActions()
        {
            if (_scene == null) return;

            // Update order values to match current position
            for (var i = 0; i < SceneActions.Count; i++)
            {
                // Each row's Order is set to its list index, so after any move or removal the
                // values run from 0 to Count-1 in display order.
                SceneActions[i].Order = i;
            }

            _scenesService.UpdateScene(_scene);
        }

        private void SaveSceneInfo()
        {
            // Skipped during LoadScene and when no scene is open. Otherwise the new name is copied
            // into the scene, the scene is saved, and SceneSaved is raised so the host can refresh
            // its list.
            if (_isLoading || _scene == null) return;

            _scene.Name = Name;
            _scenesService.UpdateScene(_scene);
            SceneSaved?.Invoke(this, EventArgs.Empty);
        }

        private void SaveScene()
        {
            // Used for changes to an action's settings. Unlike SaveSceneInfo, it raises no
            // SceneSaved event.
            if (_scene == null) return;
            _scenesService.UpdateScene(_scene);
        }

        private void RequestNavigateBack()
        {
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        private string? GetSceneHotkeyCommandKey()
        {
            if (_scene == null) return null;
            // Each scene has its own command key; for example, scene id s1 gives
            // "ActivateSceneHotKey:s1". Looking up, clearing and updating the binding all use this
            // key.
            return $"ActivateSceneHotKey:{_scene.Id}";
        }

        private void LoadHotkeyInfo()
        {
            var commandKey = GetSceneHotkeyCommandKey();
            if (commandKey == null)
            {
                HotkeyDisplayString = "Not set";
                HasHotkey = false;
                return;
            }

            // The binding whose command key matches is used. A missing binding and a binding
            // without a hotkey both show the default text.
            var binding = _hotkeyConfigurationService.GetBindings()
                .FirstOrDefault(b => b.Command.Key == commandKey);

            if (binding != null && binding.HasHotkey)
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
            var commandKey = GetSceneHotkeyCommandKey();
            if (commandKey == null) return;

            // After clearing, the display is reread from the service instead of being set locally,
            // so it shows whatever the service now holds.
            _hotkeyConfigurationService.ClearBinding(commandKey);
            LoadHotkeyInfo();
        }

        private void StartRecordingHotkey()
        {
            IsRecordingHotkey = true;
            // The prompt is reset at every start because CancelRecordingHotkey leaves the last
            // modifier text in place.
            RecordingDisplayText = "Press a key combination...";
            HotkeyRecordingStarted?.Invoke(this, EventArgs.Empty);
        }

        private void CancelRecordingHotkey()
        {
            IsRecordingHotkey = false;
        }

        public event EventHandler? HotkeyRecordingStarted;

        public void OnRecordKey(Contracts.Features.Commands.ModifierKeys modifiers, uint virtualKey)
        {
            var commandKey = GetSceneHotkeyCommandKey();
            if (commandKey == null) return;

            // The binding is stored first; then recording ends and the display is reread, so
            // HotkeyDisplayString reflects what the service kept.
            _hotkeyConfigurationService.UpdateBinding(commandKey, modifiers, virtualKey);
            IsRecordingHotkey = false;
            LoadHotkeyInfo();
        }

        public void UpdateRecordingModifiers(Contracts.Features.Commands.ModifierKeys modifiers)
        {
            // When no modifiers are held, the prompt returns to its default text.
            if (modifiers == Contracts.Features.Commands.ModifierKeys.None)
            {
                RecordingDisplayText = "Press a key combination...";
                return;
            }

            // Only Control, Alt and Shift are shown, always in that order, followed by a
            // placeholder for the key. For example, Shift plus Control gives "Ctrl + Shift + ...".
            var parts = new List<string>();
            if (modifiers.HasFlag(Contracts.Features.Commands.ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(Contracts.Features.Commands.ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(Contracts.Features.Commands.ModifierKeys.Shift)) parts.Add("Shift");
            RecordingDisplayText = string.Join(" + ", parts) + " + ...";
        }
    }
}
