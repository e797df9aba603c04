/*
 * Shows one list of presets merged across several audio components and starts the chosen preset on
 * all of them at once. Attach keeps only components with a preset capability, attaches the shared
 * power-state tracker, loads presets from connected components, then rebuilds PresetChoices.
 * Status and power-state notifications update the targets and re-evaluate CanSelect and CanApply,
 * and status changes also reload presets and rebuild the list. Detach unregisters the listener and
 * clears targets and choices.
 */
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Utilities;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.ControlCard;

namespace ValsaNia.Controls.AudioComponents.MultiComponent.AllComponentTypesControls
{
    public sealed class MultiComponentPresetControlViewModel : BaseViewModel, IMultiComponentPanelControlViewModel,
        INotificationListner<PowerStateChangedNotification>, INotificationListner<AudioComponentStatusChangedNotification>
    {
        private readonly INotificationService _notificationService;
        private readonly IDispatcherService _dispatcherService;
        private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
        private readonly MultiComponentPowerState _powerState;
        /// <summary>
        /// Holds only components that have a preset capability; Attach replaces it and Detach
        /// empties it.
        /// </summary>
        private List<PresetTarget> _targets = new();

        public ObservableCollection<MatchedSelectionChoice<Preset>> PresetChoices { get; } = new();

        private MatchedSelectionChoice<Preset>? selectedPreset;
        public MatchedSelectionChoice<Preset>? SelectedPreset
        {
            get => selectedPreset;
            set
            {
                // CanApply is re-evaluated only on a real change, because whether the command can
                // run depends on which components the chosen entry covers.
                if (SetField(ref selectedPreset, value))
                {
                    UpdateCanApply();
                }
            }
        }

        private bool isLoading;
        public bool IsLoading
        {
            get => isLoading;
            private set => SetField(ref isLoading, value);
        }

        private bool hasChoices;
        public bool HasChoices
        {
            get => hasChoices;
            private set => SetField(ref hasChoices, value);
        }

        private bool canApply;
        public bool CanApply
        {
            get => canApply;
            private set => SetField(ref canApply, value);
        }

        private bool canSelect;
        public bool CanSelect
        {
            get => canSelect;
            private set => SetField(ref canSelect, value);
        }

        public ICommand ApplyPresetCommand { get; }

        public MultiComponentPresetControlViewModel(
            INotificationService notificationService,
            IDispatcherService dispatcherService,
            IAudioComponentCapabilitiesResolver capabilitiesResolver)
        {
            _notificationService = notificationService;
            _dispatcherService = dispatcherService;
            _capabilitiesResolver = capabilitiesResolver;
            _powerState = new MultiComponentPowerState(capabilitiesResolver);
            // The command discards the returned task. CanExecute reads CanApply, which
            // UpdateCanApply refreshes before asking WPF to requery.
            ApplyPresetCommand = new RelayCommand(_ => _ = ApplySelectedPresetAsync(), _ => CanApply);
        }

        public async Task Attach(IReadOnlyList<IAudioComponent> components)
        {
            // Registration happens before the awaits below, so notification handlers can run while
            // loading is still in progress.
            _notificationService.RegisterListener(this, true);
            IsLoading = true;

            // Example: of three components where one has no IPresetCapability, two targets remain.
            // The Where and Cast turn the nullable projection into a non-null list.
            _targets = components
                .Select(component =>
                {
                    var capability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IPresetCapability>();
                    return capability is null ? null : new PresetTarget(component, capability);
                })
                .Where(target => target is not null)
                .Cast<PresetTarget>()
                .ToList();

            await _powerState.AttachAsync(_targets.Select(target => target.Component));

            // Disconnected targets keep an empty preset list, so they add nothing to the merged
            // choices until a status notification reports them connected.
            foreach (var target in _targets.Where(target => target.IsConnected))
            {
                target.Presets = await target.Capability.GetPresets();
            }

            RebuildChoices();
            IsLoading = false;
        }

        public Task Detach()
        {
            _notificationService.UnregisterListener(this);
            _powerState.Detach();
            _targets.Clear();
            _dispatcherService.Invoke(() =>
            {
                PresetChoices.Clear();
                SelectedPreset = null;
            });
            IsLoading = false;
            HasChoices = false;
            CanApply = false;
            CanSelect = false;
            return Task.CompletedTask;
        }

        public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
        {
            // Notifications about components outside this panel are ignored.
            var target = _targets.FirstOrDefault(candidate => candidate.Component.Id == notification.AudioComponent.Id);
            if (target is null) return;

            target.IsConnected = notification.NewStatus == AudioComponentStatus.Connected;
            // The refresh starts first and is awaited after CanApply is re-evaluated.
            // RebuildChoices re-evaluates it again once presets are reloaded.
            var powerStateRefresh = _powerState.RefreshAsync(target.Component);
            _dispatcherService.Invoke(UpdateCanApply);
            await powerStateRefresh;
            // A target that is now disconnected keeps its previous presets; only a connected one
            // is reloaded before the rebuild.
            if (target.IsConnected) target.Presets = await target.Capability.GetPresets();
            RebuildChoices();
        }

        public Task HandleNotification(PowerStateChangedNotification notification)
        {
            // Update returns whether the notification changed anything, and only then is CanApply
            // re-evaluated on the dispatcher.
            if (_powerState.Update(notification))
            {
                _dispatcherService.Invoke(UpdateCanApply);
            }
            return Task.CompletedTask;
        }

        internal async Task ApplySelectedPresetAsync()
        {
            // Captured once, so a selection change during the await does not alter which preset is
            // started.
            var choice = SelectedPreset;
            if (choice is null) return;

            // Presets start in parallel on every operable target. A target with no entry in the
            // choice yields a completed success. Example: a choice with entries for A and B, with
            // operable targets A, B and C, starts A's and B's own preset numbers, while C yields
            // success. The StartPreset results are not inspected.
            await Task.WhenAll(_targets.Where(CanOperate).Select(target =>
                choice.EntriesByComponentId.TryGetValue(target.Component.Id, out var preset)
                    ? target.Capability.StartPreset(preset.Number)
                    : Task.FromResult(OperationResult.Success())));
        }

        private void RebuildChoices()
        {
            // Each target contributes its component id and preset list, with Name as the key
            // selector. Each resulting choice exposes EntriesByComponentId, which maps a component
            // to its own preset.
            var choices = MatchedSelectionChoiceBuilder.Build(
                _targets.Select(target => (target.Component.Id, (IReadOnlyCollection<Preset>)target.Presets)).ToList(),
                preset => preset.Name);
            // Restored by key after the rebuild: if a choice with the same key, ignoring case,
            // still exists, it stays selected; otherwise the selection becomes null.
            var selectedKey = SelectedPreset?.Key;

            _dispatcherService.Invoke(() =>
            {
                PresetChoices.Clear();
                foreach (var choice in choices) PresetChoices.Add(choice);
                SelectedPreset = selectedKey is null
                    ? null
                    : PresetChoices.FirstOrDefault(choice => string.Equals(choice.Key, selectedKey, StringComparison.OrdinalIgnoreCase));
                HasChoices = PresetChoices.Count > 0;
                UpdateCanApply();
            });
        }

        private void UpdateCanApply()
        {
            // CanSelect needs at least one operable target that has presets. CanApply additionally
            // needs an operable target that the selected choice covers.
            CanSelect = _targets.Any(target => CanOperate(target) && target.Presets.Count > 0);
            var selectedPreset = SelectedPreset;
            CanApply = selectedPreset is not null && _targets.Any(target =>
                CanOperate(target) && selectedPreset.EntriesByComponentId.ContainsKey(target.Component.Id));
            // Forces WPF to re-query CanExecute, so ApplyPresetCommand's enabled state follows
            // CanApply.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A target is operable only when its preset capability is enabled and the shared power
        /// state allows the component. Connection status is not part of this check.
        /// </summary>
        private bool CanOperate(PresetTarget target) =>
            target.Capability.CapabilityEnabled && _powerState.CanOperate(target.Component);

        private sealed class PresetTarget(IAudioComponent component, IPresetCapability capability)
        {
            internal IAudioComponent Component { get; } = component;
            internal IPresetCapability Capability { get; } = capability;
            /// <summary>
            /// Set from the component's status when the target is created in Attach; after that,
            /// only status notifications change it.
            /// </summary>
            internal bool IsConnected { get; set; } = component.Status == AudioComponentStatus.Connected;
            /// <summary>
            /// Starts empty so that targets never loaded still work in RebuildChoices and the Count
            /// checks.
            /// </summary>
            internal IReadOnlyCollection<Preset> Presets { get; set; } = [];
        }
    }
}
