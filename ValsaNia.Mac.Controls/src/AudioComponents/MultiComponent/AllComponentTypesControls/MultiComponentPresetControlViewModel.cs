/*
 * A view model that picks one preset and starts it on several audio components at once. Attach
 * keeps only the components that expose a preset capability, loads presets from the connected
 * ones, and merges them into shared choices. Status and power notifications then update each
 * target's connection and power state and recompute the select and apply flags. Changes to the
 * bound collection and selection go through the dispatcher. Detach unregisters and resets every
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AllComponentTypesControls;

public sealed class MultiComponentPresetControlViewModel : BaseViewModel,
	IMultiComponentPanelControlViewModel,
	INotificationListner<AudioComponentStatusChangedNotification>,
	INotificationListner<PowerStateChangedNotification>
{
	private readonly INotificationService _notificationService;
	private readonly IDispatcherService _dispatcherService;
	private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
	private readonly MultiComponentPowerState _powerState;
	private List<PresetTarget> _targets = [];
	private MatchedSelectionChoice<Preset>? _selectedPreset;
	private bool _isLoading;
	private bool _hasChoices;
	private bool _canApply;
	private bool _canSelect;

	public MatchedSelectionChoice<Preset>? SelectedPreset
	{
		get => _selectedPreset;
		set
		{
			// The apply flags are recomputed only when SetField returns true, so choosing a preset
			// refreshes the command state.
			if (SetField(ref _selectedPreset, value))
				UpdateCanApply();
		}
	}

	public ObservableCollection<MatchedSelectionChoice<Preset>> PresetChoices { get; } = [];
	public bool IsLoading { get => _isLoading; private set => SetField(ref _isLoading, value); }
	public bool HasChoices { get => _hasChoices; private set => SetField(ref _hasChoices, value); }
	public bool CanApply { get => _canApply; private set => SetField(ref _canApply, value); }
	public bool CanSelect { get => _canSelect; private set => SetField(ref _canSelect, value); }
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
		// The command can run only while CanApply is true; UpdateCanApply asks for a requery after
		// it changes that flag.
		ApplyPresetCommand = new RelayCommand(_ => ApplySelectedPresetAsync(), _ => CanApply);
	}

	public async Task Attach(IReadOnlyList<IAudioComponent> components)
	{
		// Registration comes before loading, so status or power changes during the awaits below
		// can reach handlers while _targets is still being filled.
		_notificationService.RegisterListener(this, distpatchOnMainThread: true);
		IsLoading = true;
		// Components without a preset capability are dropped. With three components, one lacking
		// presets, two targets remain.
		_targets = components
			.Select(component => _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IPresetCapability>() is { } capability
				? new PresetTarget(component, capability)
				: null)
			.Where(target => target is not null)
			.Cast<PresetTarget>()
			.ToList();
		await _powerState.AttachAsync(_targets.Select(target => target.Component));
		// Presets are fetched one target at a time, and only from connected ones; the others keep
		// the empty list set by the PresetTarget constructor.
		foreach (var target in _targets.Where(t => t.IsConnected))
			target.Presets = await target.Capability.GetPresets();
		RebuildChoices();
		IsLoading = false;
	}

	public Task Detach()
	{
		_notificationService.UnregisterListener(this);
		_powerState.Detach();
		_targets.Clear();
		// PresetChoices and SelectedPreset are bound to the UI, so they are cleared on the
		// dispatcher.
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
		var target = _targets.FirstOrDefault(candidate => candidate.Component.Id == notification.AudioComponent.Id);
		if (target is null) return;
		// Any status other than Connected counts as disconnected.
		target.IsConnected = notification.NewStatus == AudioComponentStatus.Connected;
		// The power refresh is started before UpdateCanApply runs, then awaited. Presets are
		// reloaded only when the target is connected.
		var refresh = _powerState.RefreshAsync(target.Component);
		_dispatcherService.Invoke(UpdateCanApply);
		await refresh;
		if (target.IsConnected)
			target.Presets = await target.Capability.GetPresets();
		RebuildChoices();
	}

	public Task HandleNotification(PowerStateChangedNotification notification)
	{
		// Flags are recomputed only when Update returns true.
		if (_powerState.Update(notification))
			_dispatcherService.Invoke(UpdateCanApply);
		return Task.CompletedTask;
	}

	internal async Task ApplySelectedPresetAsync()
	{
		var choice = SelectedPreset;
		if (choice is null) return;
		// Presets start in parallel on every operable target. A target with no entry in the choice
		// gets an immediate success, and the returned results are not inspected.
		await Task.WhenAll(_targets.Where(CanOperate).Select(target =>
			choice.EntriesByComponentId.TryGetValue(target.Component.Id, out var preset)
				? target.Capability.StartPreset(preset.Number)
				: Task.FromResult(OperationResult.Success())));
	}

	private void RebuildChoices()
	{
		// Choices are matched across components by preset name, and each choice maps component Ids
		// to that component's preset.
		var choices = MatchedSelectionChoiceBuilder.Build(
			_targets.Select(target => (target.Component.Id, target.Presets)).ToList(),
			preset => preset.Name);
		// The selected key is saved before the list is cleared and matched again ignoring case, so
		// a selected "Jazz" comes back as "jazz".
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
		CanSelect = _targets.Any(target => CanOperate(target) && target.Presets.Count > 0);
		var selectedPreset = SelectedPreset;
		// CanApply needs the selected choice to hold an entry for at least one operable target.
		CanApply = selectedPreset is not null && _targets.Any(target =>
			CanOperate(target) && selectedPreset.EntriesByComponentId.ContainsKey(target.Component.Id));
		CommandRequery.InvalidateRequerySuggested();
	}

	/// <summary>
	/// A target is operable only if its capability is enabled and the power state allows it.
	/// </summary>
	private bool CanOperate(PresetTarget target) => target.Capability.CapabilityEnabled &&
		_powerState.CanOperate(target.Component);

	private sealed class PresetTarget
	{
		public PresetTarget(IAudioComponent component, IPresetCapability capability)
		{
			Component = component;
			Capability = capability;
			IsConnected = component.Status == AudioComponentStatus.Connected;
			Presets = [];
		}

		internal IAudioComponent Component { get; }
		internal IPresetCapability Capability { get; }
		internal bool IsConnected { get; set; }
		internal IReadOnlyCollection<Preset> Presets { get; set; }
	}
}
