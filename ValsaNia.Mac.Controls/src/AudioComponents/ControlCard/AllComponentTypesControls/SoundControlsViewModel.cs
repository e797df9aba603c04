/*
 * Displays and edits the sound controls that an attached audio component reports for one component
 * type, and lets the user reorder and hide them. Attach finds the matching capability, loads the
 * saved order and hidden ids from user settings, and starts a Lifetime. Each read or apply
 * captures that Lifetime and drops its result if Stop has since swapped it out. Reads run one at a
 * time behind a semaphore and rebuild the rows on the dispatcher. Applies may overlap; they are
 * counted on the Lifetime and exposed through PendingChanges. A failed read or apply locks every
 * row until a later successful read clears the error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls
{
    public sealed class SoundControlsViewModel
        : ControlCardControlViewModelBase,
          IControlCardControlViewModel,
          INotificationListner<SoundControlsChangedNotification>
    {
        private readonly IDispatcherService _dispatcher;
        private readonly IAudioComponentCapabilitiesResolver _resolver;
        private readonly AudioComponentType _componentType;
        private readonly ILogger<SoundControlsViewModel> _logger;
        private readonly ICommandService _commands;
        private readonly ISoundControlCommandFactory _commandFactory;
        private readonly IUserSettings _userSettings;
        /// <summary>
        /// Every row the device last reported, in device order, hidden rows included; Controls
        /// holds only the visible rows, in the user's order.
        /// </summary>
        private readonly List<SoundControlItemViewModel> _allControls = [];
        private ISoundControlCapability? _capability;
        /// <summary>
        /// User-chosen id order; ids missing from it sort after all listed ones.
        /// </summary>
        private List<string> _controlOrder = [];
        private HashSet<string> _hiddenControlIds = [];
        /// <summary>
        /// Current session, or null while stopped; every async step compares against the instance
        /// it captured to detect that it is stale.
        /// </summary>
        private Lifetime? _lifetime;
        /// <summary>
        /// Lets only one read run at a time, so two reads never interleave their UI updates.
        /// </summary>
        private readonly SemaphoreSlim _readGate = new(1, 1);

        public ObservableCollection<SoundControlItemViewModel> Controls { get; } = new();
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetField(ref _errorMessage, value);
        }

        public System.Windows.Input.ICommand OpenOptionsCommand { get; }
        /// <summary>
        /// False when nothing has been read yet; true only when rows exist and every one is hidden.
        /// </summary>
        public bool AllControlsHidden => _allControls.Count > 0 && Controls.Count == 0;

        /// <summary>
        /// Completes when the last overlapping apply of the current lifetime finishes, or at once
        /// if none is running.
        /// </summary>
        internal Task PendingChanges => _lifetime?.Applying?.Task ?? Task.CompletedTask;

        public SoundControlsViewModel(
            INotificationService notifications,
            IDispatcherService dispatcher,
            IAudioComponentCapabilitiesResolver resolver,
            AudioComponentType componentType,
            ILogger<SoundControlsViewModel> logger,
            ICommandService commands,
            ISoundControlCommandFactory commandFactory,
            IUserSettings userSettings) : base(notifications, dispatcher, new[] { AudioComponentStatus.Connected })
        {
            _dispatcher = dispatcher;
            _resolver = resolver;
            _componentType = componentType;
            _logger = logger;
            _commands = commands;
            _commandFactory = commandFactory;
            _userSettings = userSettings;
            OpenOptionsCommand = new RelayCommand(_ => OpenOptions(),
                                                  _ => _allControls.Count > 0);
        }

        public override async Task Attach(IAudioComponent audioComponent)
        {
            // Stopping first cancels any work for the previous component, so it cannot write into
            // the rows cleared next.
            Stop();
            await _dispatcher.InvokeAsync(ClearControls);
            // Without a capability of this component type, Start returns early and no rows are
            // read.
            _capability = _resolver.GetCapabilitiesFor(audioComponent)
                                   .OfType<ISoundControlCapability>()
                                   .FirstOrDefault(c => c.ComponentType == _componentType);
            // Settings are loaded after base.Attach because SettingsKey embeds
            // AttachedAudioComponentId.
            await base.Attach(audioComponent);
            _controlOrder = LoadStringList(SettingsKey("Order"));
            _hiddenControlIds = LoadStringList(SettingsKey("HiddenControls")).ToHashSet();
            await Start();
        }

        public override async Task Detach()
        {
            Stop();
            _capability = null;
            await base.Detach();
            await _dispatcher.InvokeAsync(() =>
            {
                ClearControls();
                UpdateVisibility();
            });
        }

        /// <summary>
        /// Every status change tears the session down; a new one is started only when the new
        /// status is Connected.
        /// </summary>
        protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
        {
            Stop();
            await _dispatcher.InvokeAsync(() =>
            {
                ClearControls();
                UpdateVisibility();
            });
            if (notification.NewStatus == AudioComponentStatus.Connected)
            {
                await Start();
            }
        }

        private async Task Start()
        {
            if (_capability == null || AttachedAudioComponent?.Status != AudioComponentStatus.Connected)
            {
                return;
            }
            // A new token per session, so cancelling one session never affects the next.
            var cts = new CancellationTokenSource();
            _lifetime = new Lifetime(cts, cts.Token);
            await Refresh();
        }

        private void Stop()
        {
            // The exchange lets only one caller take a given lifetime, so it is cancelled and
            // disposed once.
            Lifetime? lifetime = Interlocked.Exchange(ref _lifetime, null);
            if (lifetime != null)
            {
                lifetime.Source.Cancel();
                lifetime.Source.Dispose();
            }
        }

        private void ClearControls()
        {
            // Rows being dropped are locked so they cannot start an apply.
            foreach (var row in _allControls)
            {
                row.SetCanEdit(false);
            }

            _allControls.Clear();
            Controls.Clear();
            OnPropertyChanged(nameof(AllControlsHidden));
            ErrorMessage = string.Empty;
            IsBusy = false;
        }

        public Task HandleNotification(SoundControlsChangedNotification notification)
        {
            // Notifications for other components or other component types are ignored.
            if (notification.AudioComponent.Id != AttachedAudioComponentId || notification.ComponentType != _componentType)
            {
                return Task.CompletedTask;
            }
            return Refresh();
        }

        internal Task Refresh() => Refresh(null);

        /// <summary>
        /// applied is the edit whose successful command caused this read; it is null for other
        /// reads.
        /// </summary>
        private async Task Refresh(Edit? applied)
        {
            // Fields are snapshotted because Stop or Detach may replace them during the awaits
            // below.
            Lifetime? lifetime = _lifetime;
            ISoundControlCapability? capability = _capability;
            if (lifetime is null || capability is null)
            {
                return;
            }

            CancellationToken token = lifetime.Token;
            bool entered = false;
            try
            {
                // If cancelled while waiting, this throws before entered is set, so the finally
                // does not release a slot it never took.
                await _readGate.WaitAsync(token);
                entered = true;
                IReadOnlyList<SoundControl> controls = await capability.GetSoundControls(token);
                await _dispatcher.InvokeAsync(() =>
                {
                    // Checked on the dispatcher: if the session ended or was replaced during the
                    // read, the result is dropped.
                    if (!ReferenceEquals(_lifetime, lifetime) || token.IsCancellationRequested) return;
                    // The flag is true while an error is showing, because those rows were locked
                    // and their edits never reached the device.
                    UpdateControls(controls, applied, discardEdits: !string.IsNullOrEmpty(ErrorMessage));
                    ErrorMessage = string.Empty;
                    UpdateVisibility();
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Logged once per error state: while the message is still showing, repeated failed
                // reads are not logged again.
                if (ReferenceEquals(_lifetime, lifetime) && string.IsNullOrEmpty(ErrorMessage))
                {
                    _logger.LogWarning(ex, "Could not read sound controls for {AudioComponentId}", AttachedAudioComponentId);
                }
                await ShowError(lifetime, "Could not read sound settings. Waiting for the device to update.");
            }
            finally
            {
                if (entered)
                {
                    _readGate.Release();
                }
            }
        }

        /// <summary>
        /// Callback given to every row; it sends the row's current value to the device.
        /// </summary>
        private void Apply(SoundControlItemViewModel item)
        {
            Lifetime? lifetime = _lifetime;
            IAudioComponent? component = AttachedAudioComponent;
            // No apply is started for hidden rows, disabled rows, a stopped session, or while an
            // error is showing.
            if (!CanInteract || lifetime is null || component is null ||
                lifetime.Token.IsCancellationRequested || !Controls.Contains(item) ||
                !item.IsEnabled || !string.IsNullOrEmpty(ErrorMessage))
            {
                return;
            }

            // Overlapping applies share one completion source. RunContinuationsAsynchronously
            // keeps PendingChanges awaiters from running inline inside the dispatcher callback
            // that completes it.
            lifetime.Applying ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lifetime.ActiveCommands++;
            IsBusy = true;
            // Capture before the async boundary so a mid-apply bump is detectable on completion
            _ = Apply(lifetime, component, new(item, item.Value, item.EditVersion, item.IsChoice ? item.SelectedOptionId : null));
        }

        private async Task Apply(Lifetime lifetime, IAudioComponent component, Edit edit)
        {
            CancellationToken token = lifetime.Token;
            try
            {
                // Choice rows send the selected option id, and all other rows send the numeric
                // value.
                ICommand command = edit.OptionId is string optionId
                    ? _commandFactory.CreateSetChoiceCommand(
                        component, _componentType, edit.Item.Id, optionId, token)
                    : _commandFactory.CreateSetValueCommand(
                        component, _componentType, edit.Item.Id, edit.Value, token);
                bool result = await _commands.ExecuteCommand(command, CommandInvocationSource.UserInterface);
                if (!ReferenceEquals(_lifetime, lifetime) || token.IsCancellationRequested)
                {
                    return;
                }

                // If the user edited the row again while the command ran, this result is stale.
                // For example, version 3 was sent and the row is now at 4. The newer edit's own
                // apply will refresh or report an error.
                if (edit.Version != edit.Item.EditVersion)
                {
                    return;
                }

                // The re-read carries the edit so UpdateControls can tell which row's edit the
                // device has confirmed.
                if (result)
                {
                    await Refresh(edit);
                    return;
                }

                await ShowError(lifetime, "Could not apply the sound setting. Waiting for the device to update.");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (ReferenceEquals(_lifetime, lifetime))
                {
                    _logger.LogWarning(ex, "Could not apply sound control {SoundControlId} for {AudioComponentId}",
                        edit.Item.Id, component.Id);
                }
                await ShowError(lifetime, "Could not apply the sound setting. Waiting for the device to update.");
            }
            finally
            {
                // Runs on the dispatcher. With two overlapping applies the count goes 2, 1, 0, and
                // only the last completes and clears Applying, so the next apply creates a fresh
                // one.
                await _dispatcher.InvokeAsync(() =>
                {
                    if (--lifetime.ActiveCommands == 0)
                    {
                        lifetime.Applying?.TrySetResult();
                        lifetime.Applying = null;
                        // A finished apply from an old session must not clear the busy flag of the
                        // current one.
                        if (ReferenceEquals(_lifetime, lifetime))
                        {
                            IsBusy = false;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Locks every row, hidden ones too; the next successful read clears the message and
        /// unlocks them through UpdateControls.
        /// </summary>
        private Task ShowError(Lifetime lifetime, string message)
        {
            return _dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(_lifetime, lifetime) || lifetime.Token.IsCancellationRequested)
                {
                    return;
                }

                ErrorMessage = message;
                foreach (var control in _allControls)
                {
                    control.SetCanEdit(false);
                }
                // UpdateVisibility keeps the card shown while an error is set, even with no rows.
                UpdateVisibility();
            });
        }

        private void UpdateControls(
            IReadOnlyList<SoundControl> controls,
            Edit? applied = null,
            bool discardEdits = false)
        {
            // ToArray is needed because rows are removed from the list being filtered.
            foreach (var row in _allControls.Where(row => controls.All(c => c.Id != row.Id)).ToArray())
            {
                row.SetCanEdit(false);
                _allControls.Remove(row);
            }
            // Reuses existing rows so Controls keeps the same objects, and moves each to its
            // device index. Rows before the index are already placed, so removing then inserting
            // lands it exactly there.
            for (var index = 0; index < controls.Count; index++)
            {
                SoundControl control = controls[index];
                var row = _allControls.FirstOrDefault(r => r.Id == control.Id);
                if (row is null)
                {
                    row = new SoundControlItemViewModel(control, Apply);
                    _allControls.Insert(index, row);
                }
                else
                {
                    // True when discarding, or when this row's confirmed edit still has the row's
                    // current EditVersion.
                    row.Update(control, discardEdits || (ReferenceEquals(applied?.Item, row) && applied!.Version == row.EditVersion));
                    _allControls.Remove(row);
                    _allControls.Insert(index, row);
                }
                row.SetCanEdit(true);
            }

            RefreshVisibleControls();
        }

        private IEnumerable<SoundControlItemViewModel> OrderedControls()
        {
            // Rows are sorted by position in the saved order, with unlisted rows last; ties put
            // toggles first, and OrderBy is stable, so device order decides the rest. With saved
            // order [b], toggle a and plain c give b, a, c.
            return _allControls
                .OrderBy(row => _controlOrder.IndexOf(row.Id) is var i && i < 0 ? int.MaxValue : i)
                .ThenBy(row => row.IsToggle ? 0 : 1);
        }

        private void RefreshVisibleControls()
        {
            // Controls is edited in place with Remove, Insert and Move rather than cleared and
            // refilled.
            var ordered = OrderedControls().Where(row => !_hiddenControlIds.Contains(row.Id)).ToArray();
            foreach (var row in Controls.Except(ordered).ToArray())
            {
                Controls.Remove(row);
            }
            for (var index = 0; index < ordered.Length; index++)
            {
                var row = ordered[index];
                int currentIndex = Controls.IndexOf(row);
                if (currentIndex < 0)
                {
                    Controls.Insert(index, row);
                }
                else if (currentIndex != index)
                {
                    Controls.Move(currentIndex, index);
                }
            }

            OnPropertyChanged(nameof(AllControlsHidden));
        }

        /// <summary>
        /// Includes hidden rows, flagged as not visible, in current display order.
        /// </summary>
        internal List<ListCustomizationItem> GetCustomizationItems()
        {
            return OrderedControls()
                .Select(row => new ListCustomizationItem(row.Id, row.Name, !_hiddenControlIds.Contains(row.Id)))
                .ToList();
        }

        private async void OpenOptions()
        {
            // The id is captured before the dialog opens so SaveCustomization can ignore a result
            // for a component that was swapped meanwhile.
            string? componentId = AttachedAudioComponentId;
            if (componentId == null || _allControls.Count == 0)
            {
                return;
            }
            var dialog = new ListCustomizationDialog(
                "Configure Sound Controls",
                "Choose which sound controls to show and adjust their order.",
                GetCustomizationItems());
            if (await dialog.ShowDialogWithOwnerAsync() == true)
            {
                SaveCustomization(componentId, dialog.Items);
            }
        }

        internal void SaveCustomization(string componentId, IEnumerable<ListCustomizationItem> items)
        {
            if (componentId != AttachedAudioComponentId)
            {
                return;
            }

            // Duplicate keys keep their first entry. Saved ids absent from the dialog keep their
            // slots; slots held by dialog ids are refilled in dialog order; leftover dialog ids
            // are appended. Saved [x, a, b] with dialog [b, a, c] gives [x, b, a, c].
            var customizedItems = items.DistinctBy(item => item.Key).ToArray();
            var customizedIds = customizedItems.Select(item => item.Key).ToHashSet();
            var vendorIds = new Queue<string>(customizedItems.Select(item => item.Key));
            var complete = new List<string>();
            foreach (var id in _controlOrder)
            {
                complete.Add(customizedIds.Contains(id) ? vendorIds.Dequeue() : id);
            }
            complete.AddRange(vendorIds);
            _controlOrder = complete;
            // Hidden state is reset only for ids in the dialog, so hidden ids of controls the
            // device no longer reports are kept.
            _hiddenControlIds.ExceptWith(customizedIds);
            _hiddenControlIds.UnionWith(customizedItems.Where(item => !item.IsVisible).Select(item => item.Key));
            // Both lists are stored as JSON string arrays, the format LoadStringList reads back.
            _userSettings.SetValue(SettingsKey("Order"), JsonSerializer.Serialize(_controlOrder));
            _userSettings.SetValue(SettingsKey("HiddenControls"), JsonSerializer.Serialize(_hiddenControlIds));
            RefreshVisibleControls();
        }

        private string SettingsKey(string name)
        {
            // Keys are per component id and component type, so each card stores its own order and
            // hidden set.
            return $"SoundControls_{AttachedAudioComponentId}_{_componentType}_{name}";
        }

        private List<string> LoadStringList(string key)
        {
            // A missing or empty value, JSON null or malformed JSON all yield an empty list; empty
            // ids and duplicates are dropped.
            string? value = _userSettings.GetValue(key);
            if (string.IsNullOrEmpty(value))
            {
                return [];
            }
            try
            {
                return JsonSerializer.Deserialize<List<string>>(value)
                    ?.Where(id => !string.IsNullOrEmpty(id))
                    .Distinct()
                    .ToList() ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }

        protected override void UpdateVisibility()
        {
            // Shown only while connected and with rows or an error to display.
            Visibility = AttachedAudioComponent?.Status == AudioComponentStatus.Connected &&
                         (_allControls.Count > 0 || !string.IsNullOrEmpty(ErrorMessage));
        }

        /// <summary>
        /// Snapshot of one edit. OptionId is null for non-choice rows, and Version detects later
        /// edits.
        /// </summary>
        private sealed record Edit(SoundControlItemViewModel Item, double Value, long Version, string? OptionId);

        /// <summary>
        /// The token is stored apart from Source because reading Source.Token after Dispose throws,
        /// while stale work still checks the token.
        /// </summary>
        private sealed record Lifetime(CancellationTokenSource Source, CancellationToken Token)
        {
            /// <summary>
            /// Counts applies started in this lifetime that have not finished yet.
            /// </summary>
            public int ActiveCommands { get; set; }
            public TaskCompletionSource? Applying { get; set; }
        }
    }
}
