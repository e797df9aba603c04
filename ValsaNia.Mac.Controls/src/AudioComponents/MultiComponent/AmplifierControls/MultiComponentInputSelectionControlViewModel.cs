/*
 * Offers one input-source picker shared by several audio components that each have an
 * input-selection capability. Attach keeps only those components as targets, loads sources and the
 * active input for connected ones, then merges them into InputChoices; Detach reverses this.
 * Input, power and connection notifications update the targets and then recompute SelectedInput,
 * CanSelect and CanApply. Bound collection changes and SelectedInput refreshes go through the
 * dispatcher. SelectedInput is set only when all operable targets sit on sources whose normalized
 * names match, ignoring case.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

public sealed class MultiComponentInputSelectionControlViewModel :
    BaseViewModel,
    IMultiComponentPanelControlViewModel,
    INotificationListner<InputSelectionChangedNotification>,
    INotificationListner<PowerStateChangedNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>
{
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;

    private readonly MultiComponentPowerState _powerState;
    private List<InputTarget> _targets = [];
    private MatchedSelectionChoice<AmpSource>? _selectedInput;
    private bool _isLoading;
    private bool _hasChoices;
    private bool _canApply;
    private bool _canSelect;

    public MatchedSelectionChoice<AmpSource>? SelectedInput
    {
        get => _selectedInput;
        set
        {
            // Changing the selection recomputes CanApply, which in turn refreshes the command's
            // enabled state.
            if (SetField(ref _selectedInput, value))
                UpdateCanApply();
        }
    }

    public ObservableCollection<MatchedSelectionChoice<AmpSource>> InputChoices { get; } = [];

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetField(ref _isLoading, value);
    }

    public bool HasChoices
    {
        get => _hasChoices;
        private set => SetField(ref _hasChoices, value);
    }

    public bool CanApply
    {
        get => _canApply;
        private set => SetField(ref _canApply, value);
    }

    public bool CanSelect
    {
        get => _canSelect;
        private set => SetField(ref _canSelect, value);
    }

    public ICommand ApplyInputCommand { get; }

    public MultiComponentInputSelectionControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesResolver)
    {
        _notificationService = notificationService;
        _dispatcherService = dispatcherService;
        _capabilitiesResolver = capabilitiesResolver;
        _powerState = new MultiComponentPowerState(capabilitiesResolver);
        // The returned task is discarded, so the command does not observe failures from
        // ApplySelectedInputAsync; CanExecute just reads CanApply.
        ApplyInputCommand = new RelayCommand(_ => _ = ApplySelectedInputAsync(), _ => CanApply);
    }

    public async Task Attach(IReadOnlyList<IAudioComponent> components)
    {
        _notificationService.RegisterListener(this);
        IsLoading = true;

        _targets = components
            .Select(component =>
            {
                // Components without the capability are dropped, so three components with one
                // lacking it give two targets.
                var capability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IInputSelectionCapability>();
                return capability == null ? null : new InputTarget(component, capability);
            })
            .Where(target => target != null)
            .Cast<InputTarget>()
            .ToList();

        // Power state is attached before loading so CanOperate reflects each component's power
        // when choices are first built.
        await _powerState.AttachAsync(_targets.Select(target => target.Component));
        // Disconnected targets keep empty Sources and add nothing to the choices until a Connected
        // status notification loads them.
        foreach (var target in _targets.Where(target => target.IsConnected))
            await LoadTargetAsync(target);

        // Choices are built once after every connected target has loaded, not per target.
        RebuildChoices();
        IsLoading = false;
    }

    public Task Detach()
    {
        _notificationService.UnregisterListener(this);
        _powerState.Detach();
        _targets.Clear();
        // The bound collection and SelectedInput are cleared on the dispatcher; the flags are
        // reset afterwards on the calling thread.
        _dispatcherService.Invoke(() =>
        {
            InputChoices.Clear();
            SelectedInput = null;
        });
        IsLoading = false;
        HasChoices = false;
        CanApply = false;
        CanSelect = false;
        return Task.CompletedTask;
    }

    public Task HandleNotification(InputSelectionChangedNotification notification)
    {
        // Notifications for components that are not attached targets are ignored.
        var target = _targets.FirstOrDefault(candidate => candidate.Component.Id == notification.AudioComponentId);
        if (target == null)
            return Task.CompletedTask;

        // Only the active id changes here; the source list is not reloaded, and choices are not
        // rebuilt.
        target.ActiveInputId = notification.NewInputSourceId;
        _dispatcherService.Invoke(RefreshSelectedInput);
        return Task.CompletedTask;
    }

    public async Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var target = _targets.FirstOrDefault(candidate => candidate.Component.Id == notification.AudioComponent.Id);
        if (target == null)
            return;

        target.IsConnected = notification.NewStatus == AudioComponentStatus.Connected;
        // The power refresh is started, CanApply is recomputed with the current power state while
        // it runs, and only then is it awaited.
        var powerTask = _powerState.RefreshAsync(target.Component);
        _dispatcherService.Invoke(UpdateCanApply);
        await powerTask;

        // On disconnect the previously loaded Sources stay on the target, so the rebuilt choices
        // still include them.
        if (target.IsConnected)
            await LoadTargetAsync(target);

        RebuildChoices();
    }

    public Task HandleNotification(PowerStateChangedNotification notification)
    {
        // Update reports whether the notification changed tracked power state; only then are
        // selection and command state refreshed.
        if (_powerState.Update(notification))
        {
            _dispatcherService.Invoke(() =>
            {
                RefreshSelectedInput();
                UpdateCanApply();
            });
        }

        return Task.CompletedTask;
    }

    internal async Task ApplySelectedInputAsync()
    {
        var choice = SelectedInput;
        if (choice == null)
            return;

        // Operable targets are switched in parallel; a target with no entry in the chosen match is
        // skipped, and a failed call leaves its ActiveInputId unchanged, so the refreshed
        // selection can end up null when targets disagree.
        await Task.WhenAll(_targets.Where(CanOperate).Select(async target =>
        {
            if (!choice.EntriesByComponentId.TryGetValue(target.Component.Id, out var source))
                return;

            var result = await target.Capability.SetActiveInputSourceById(source.Id);
            if (result.IsSuccess)
                target.ActiveInputId = source.Id;
        }));

        _dispatcherService.Invoke(RefreshSelectedInput);
    }

    private async Task LoadTargetAsync(InputTarget target)
    {
        // Sources are fetched before the active id, one call after the other.
        target.Sources = await target.Capability.GetInputSources();
        target.ActiveInputId = await target.Capability.GetActiveInputSourceId();
    }

    private void RebuildChoices()
    {
        // Each target contributes its component id and loaded sources, matched across components
        // by source name.
        var choices = MatchedSelectionChoiceBuilder.Build(
            _targets.Select(target => (target.Component.Id, (IReadOnlyCollection<AmpSource>)target.Sources)).ToList(),
            source => source.Name);

        _dispatcherService.Invoke(() =>
        {
            InputChoices.Clear();
            foreach (var choice in choices)
                InputChoices.Add(choice);

            HasChoices = InputChoices.Count > 0;
            RefreshSelectedInput();
            UpdateCanApply();
        });
    }

    private void RefreshSelectedInput()
    {
        var keys = _targets
            .Where(CanOperate)
            .Select(target => MatchedSelectionChoiceBuilder.NormalizeDisplayName(
                target.Sources.FirstOrDefault(source => source.Id == target.ActiveInputId)?.Name))
            .ToList();

        // Example: active names "HDMI 1" and "hdmi 1" give one distinct key ignoring case, so
        // commonKey is "HDMI 1"; any empty key, or no operable targets, gives null.
        var commonKey = keys.Count > 0 &&
                        keys.TrueForAll(key => key.Length > 0) &&
                        keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? keys[0]
            : null;

        // The matching choice is found by key ignoring case; if none exists the selection stays
        // null.
        SelectedInput = commonKey == null
            ? null
            : InputChoices.FirstOrDefault(choice => string.Equals(choice.Key, commonKey, StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateCanApply()
    {
        // Selecting needs some operable target with loaded sources; applying also needs a selected
        // choice holding an entry for at least one operable target.
        CanSelect = _targets.Any(target => CanOperate(target) && target.Sources.Count > 0);
        var choice = SelectedInput;
        CanApply = choice != null && _targets.Any(target =>
            CanOperate(target) && choice.EntriesByComponentId.ContainsKey(target.Component.Id));
        // Forces command CanExecute to be re-evaluated, since CanApply changes do not reach the
        // command on their own.
        CommandRequery.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A target is operable only while its capability is enabled and the power state allows
    /// operating its component.
    /// </summary>
    private bool CanOperate(InputTarget target) =>
        target.Capability.CapabilityEnabled && _powerState.CanOperate(target.Component);

    private sealed class InputTarget(
        IAudioComponent component,
        IInputSelectionCapability capability)
    {
        internal IAudioComponent Component { get; } = component;
        internal IInputSelectionCapability Capability { get; } = capability;
        /// <summary>
        /// Starts from the component's status at creation; later changes come only from status
        /// notifications.
        /// </summary>
        internal bool IsConnected { get; set; } = component.Status == AudioComponentStatus.Connected;
        internal IReadOnlyCollection<AmpSource> Sources { get; set; } = [];
        internal string? ActiveInputId { get; set; }
    }
}
