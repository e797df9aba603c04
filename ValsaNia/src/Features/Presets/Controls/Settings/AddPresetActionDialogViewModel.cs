/*
 * Builds the list of preset actions a user can add, in one general group plus one group per
 * amplifier or music-player device, and keeps a filtered copy of it for display.
 * LoadAvailableActions collects registrations from every provider and sorts them into general,
 * category-wide and component-specific sets. It then fills _allGroups and calls ApplyFilter, which
 * rebuilds the two public collections from those groups. The inputs are stored so that, once
 * MonitorChanges has registered the instance, sound-control and component-status notifications
 * re-run the whole load through the dispatcher. Dispose unregisters the listener and turns later
 * refreshes into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings;

internal class AddPresetActionDialogViewModel
	: BaseViewModel
	, IDisposable
	, INotificationListner<SoundControlsChangedNotification>
	, INotificationListner<AudioComponentStatusChangedNotification>
{
	private string _filterText = string.Empty;
	private bool _noActionsAvailable;

	// Providers are stored so we can re-run LoadAvailableActions on notifications
	private IProvidePresetActions[] _providers = [];
	/// <summary>
	/// Holds the keys of actions already in the preset: general actions match on their bare Id,
	/// device actions on an "Id:componentId" key built in BuildDeviceGroups.
	/// </summary>
	private string[] _alreadyAddedActionTypes = [];
	private IAudioComponentRegistry? _registry;
	private IAudioComponentManager? _manager;

	// Internal model for all available actions
	private readonly List<PresetActionGroup> _allGroups = [];

	private INotificationService? _notifications;
	private IDispatcherService? _dispatcher;
	private bool _disposed;

	public void MonitorChanges(INotificationService notifications, IDispatcherService dispatcher)
	{
		// Registers at most once per instance, and never after Dispose, so repeated calls cannot
		// add duplicate listeners.
		if (_disposed || _notifications is not null) return;

		_dispatcher = dispatcher;
		_notifications = notifications;
		notifications.RegisterListener(this, false);
	}

	public Task HandleNotification(SoundControlsChangedNotification notification)
		=> RefreshAvailableActions();

	public Task HandleNotification(AudioComponentStatusChangedNotification notification)
		=> RefreshAvailableActions();

	/// <summary>
	/// Does nothing until MonitorChanges has supplied a dispatcher; inside the callback it also
	/// needs a prior LoadAvailableActions, since _registry and _manager stay null until then.
	/// </summary>
	private Task RefreshAvailableActions()
	{
		if (_disposed || _dispatcher is null)
			return Task.CompletedTask;

		return _dispatcher.InvokeAsync(() =>
		{
			// Check again inside the dispatcher callback in case Dispose was called
			// between the outer check and the dispatch executing.
			if (_disposed || _registry is null || _manager is null)
				return;

			// Reloads with the stored inputs; the current filter survives because ApplyFilter
			// reads _filterText rather than resetting it.
			LoadAvailableActions(_providers, _alreadyAddedActionTypes, _registry, _manager);
		});
	}

	public void Dispose()
	{
		// Repeated calls return here, so unregistering happens only once.
		if (_disposed) return;

		_disposed = true;
		_notifications?.UnregisterListener(this);
	}

	/// <summary>
	/// Gets the list of available preset actions.
	/// </summary>
	public ObservableCollection<AvailablePresetAction> AvailableActions { get; } = new();

	/// <summary>
	/// Gets the grouped available preset actions for display.
	/// </summary>
	public ObservableCollection<PresetActionGroup> GroupedActions { get; } = new();

	/// <summary>
	/// Gets or sets whether there are no available actions to display.
	/// </summary>
	public bool NoActionsAvailable
	{
		get => _noActionsAvailable;
		set => SetField(ref _noActionsAvailable, value);
	}

	/// <summary>
	/// Gets or sets the filter text for searching actions.
	/// </summary>
	public string FilterText
	{
		get => _filterText;
		set
		{
			// The filter is reapplied only when SetField reports a real change, so assigning the
			// same text does not rebuild the collections.
			if (SetField(ref _filterText, value))
			{
				ApplyFilter();
			}
		}
	}

	/// <summary>
	/// Rebuilds both bound collections from _allGroups on every call, using new group objects so
	/// that the unfiltered _allGroups stays intact. With " vol " trimmed to "vol", a group whose
	/// name contains "vol" keeps all of its actions. Any other group keeps only the actions whose
	/// display name, description or component name contains "vol", ignoring case.
	/// </summary>
	private void ApplyFilter()
	{
		var filter = _filterText.Trim();

		GroupedActions.Clear();
		AvailableActions.Clear();

		foreach (var group in _allGroups)
		{
			var filteredActions = string.IsNullOrEmpty(filter)
				? group.Actions.ToList()
				: group.Actions.Where(a =>
					group.GroupName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
					a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
					a.Description.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
					(a.AudioComponent?.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)).ToList();

			// Groups left without matching actions are dropped entirely, so no empty headers are
			// shown.
			if (filteredActions.Count == 0)
				continue;

			var filteredGroup = new PresetActionGroup(group.GroupName, group.GroupIcon)
			{
				IsDeviceGroup = group.IsDeviceGroup,
				DeviceIcon = group.DeviceIcon,
				AudioComponentId = group.AudioComponentId,
				StatusIcon = group.StatusIcon,
				StatusBrush = group.StatusBrush,
				StatusText = group.StatusText,
			};

			foreach (var action in filteredActions)
			{
				filteredGroup.Actions.Add(action);
				AvailableActions.Add(action);
			}

			GroupedActions.Add(filteredGroup);
		}

		// True both when no provider yielded any action and when the filter excludes everything.
		NoActionsAvailable = AvailableActions.Count == 0;
	}

	/// <summary>
	/// Loads available preset actions from all providers and the audio component registry.
	/// </summary>
	public void LoadAvailableActions(
		IProvidePresetActions[] providers,
		string[] alreadyAddedActionTypes,
		IAudioComponentRegistry audioComponentRegistry,
		IAudioComponentManager audioComponentManager)
	{
		_providers = providers;
		_alreadyAddedActionTypes = alreadyAddedActionTypes;
		_registry = audioComponentRegistry;
		_manager = audioComponentManager;

		// The three collections are emptied before rebuilding, so a refresh replaces all groups
		// instead of appending to them.
		AvailableActions.Clear();
		GroupedActions.Clear();
		_allGroups.Clear();

		// Gather all registrations from all providers
		var allRegistrations = new List<PresetActionRegistration>();
		foreach (var provider in providers)
		{
			allRegistrations.AddRange(provider.GetPresetActions());
		}

		// Categorize registrations
		var generalRegistrations = allRegistrations.Where(r => r.IsGeneral).ToList();
		// IsGeneral takes precedence over AudioComponentIds. A non-general registration with null
		// ids applies to whole device categories, and one with ids applies only to the listed
		// components.
		var deviceCategoryRegistrations = allRegistrations.Where(r => !r.IsGeneral && r.AudioComponentIds is null).ToList();
		var deviceSpecificRegistrations = allRegistrations.Where(r => !r.IsGeneral && r.AudioComponentIds is not null).ToList();

		// Build groups
		// First add General actions
		if (generalRegistrations.Count > 0)
		{
			var generalGroup = new PresetActionGroup("General", "\uE768");
			foreach (var registration in generalRegistrations)
			{
				// An action is marked as already added only if it disallows multiple instances and
				// its bare Id is in the added list.
				var action = new AvailablePresetAction(registration.PresetAction)
				{
					IsAlreadyAdded = !registration.PresetAction.AllowMultipleInstances &&
						alreadyAddedActionTypes.Contains(registration.PresetAction.Id),
				};
				generalGroup.Actions.Add(action);
			}
			_allGroups.Add(generalGroup);
		}

		// Build device groups from category-based registrations (devices that implement specific types)
		// plus any device-specific registrations
		if (deviceCategoryRegistrations.Count > 0 || deviceSpecificRegistrations.Count > 0)
		{
			BuildDeviceGroups(
				deviceCategoryRegistrations,
				deviceSpecificRegistrations,
				audioComponentRegistry,
				audioComponentManager,
				alreadyAddedActionTypes);
		}

		ApplyFilter();
	}

	private void BuildDeviceGroups(
		List<PresetActionRegistration> categoryRegistrations,
		List<PresetActionRegistration> componentSpecificRegistrations,
		IAudioComponentRegistry audioComponentRegistry,
		IAudioComponentManager audioComponentManager,
		string[] alreadyAddedActionTypes)
	{
		// Only amplifier and music-player registrations are considered, ordered by display name,
		// so device groups follow General in alphabetical order.
		var allDevices = audioComponentRegistry
			.GetAllRegistrations(AudioComponentType.Amplifier, AudioComponentType.MusicPlayer)
			.OrderBy(r => r.DisplayName)
			.ToArray();

		var activeComponents = audioComponentManager.ActiveComponents;

		foreach (var registration in allDevices)
		{
			var applicablePresetActions = new List<IPresetAction>();

			// Category-specific actions this device's types qualify for
			var categoryRegs = categoryRegistrations.Where(r =>
				(r.PresetAction.Category == "Amplifier" && registration.ComponentTypes.Contains(AudioComponentType.Amplifier)) ||
				(r.PresetAction.Category == "Music Player" && registration.ComponentTypes.Contains(AudioComponentType.MusicPlayer)));

			// Category matching compares the Category string to "Amplifier" or "Music Player", so
			// a device with both types qualifies for both sets.
			var applicableCategoryActions = categoryRegs.Select(r => r.PresetAction).ToList();
			applicablePresetActions.AddRange(applicableCategoryActions);

			// Device-specific actions registered for this exact device
			var specificActions = componentSpecificRegistrations
				.Where(r => r.AudioComponentIds!.Contains(registration.Id))
				.Select(r => r.PresetAction)
				.ToList();

			applicablePresetActions.AddRange(specificActions);

			// Devices for which no action applies get no group.
			if (applicablePresetActions.Count == 0)
				continue;

			var compactItem = new CompactAudioComponentItem(registration);
			// Status is updated only for components that are currently active; others keep the
			// status the new CompactAudioComponentItem starts with.
			var component = activeComponents.FirstOrDefault(c => c.Id == registration.Id);
			if (component is not null)
			{
				compactItem.UpdateStatus(component.Status);
			}

			// A device that has the Amplifier type gets the amplifier glyph even if it is also a
			// music player.
			var deviceGroup = new PresetActionGroup(
				registration.DisplayName,
				registration.ComponentTypes.Contains(AudioComponentType.Amplifier) ? "\uE7F5" : "\uE8D6")
			{
				IsDeviceGroup = true,
				DeviceIcon = compactItem.Icon as System.Windows.Media.Imaging.BitmapImage,
				AudioComponentId = registration.Id,
				StatusIcon = compactItem.StatusIcon,
				StatusBrush = compactItem.StatusBrush,
				StatusText = compactItem.StatusText,
			};

			foreach (var presetAction in applicablePresetActions)
			{
				// With Id "SetVolume" on component "amp1", the key becomes "SetVolume:amp1", so
				// the same action can count as added on one device and still be available on
				// another.
				var actionTypeKey = $"{presetAction.Id}:{registration.Id}";
				var action = new AvailablePresetAction(presetAction)
				{
					AudioComponentId = registration.Id,
					AudioComponent = compactItem,
					IsAlreadyAdded = !presetAction.AllowMultipleInstances &&
						alreadyAddedActionTypes.Contains(actionTypeKey),
				};
				deviceGroup.Actions.Add(action);
			}

			_allGroups.Add(deviceGroup);
		}
	}
}
