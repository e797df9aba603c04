/*
 * Stores presets as a tree of user-setting keys, reads them back and runs their actions against
 * audio components. GetPresets rebuilds each preset from "Presets/<id>" and its Actions and
 * Triggers subkeys, and caps the count by the preset entitlement. SavePreset rewrites those
 * subkeys, then raises PresetsChanged and sends a notification. Action settings are matched to
 * providers by type name through the injected actions factory. Execution collects the audio
 * components the actions name, acquires and connects them, runs the actions by Order, reports
 * failures and releases every acquired component afterwards.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.Presets.Notifications;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Entitlement.Entitlements;

namespace ValsaNia.Features.Presets.Services;

class SharedPresetsService : IPresetsService
{
	private readonly IUserSettings _userSettings;

	private readonly Func<IEnumerable<IPresetAction>> _getActions;

	private readonly IAudioComponentRegistry _audioComponentRegistry;

	private readonly IAudioComponentManager _audioComponentManager;

	private readonly IEntitlementService _entitlementService;

	private readonly INotificationService _notificationService;

	private readonly IUsageTelemetry _usageTelemetry;

	private readonly IOperationFailureTracker _operationFailureTracker;

	// Optional; preset execution still runs when null.
	private readonly PresetExecutionActivity? _executionActivity;

	/// <summary>
	/// Without the entitlement the limit is 0, so GetPresets returns an empty array and AddPreset
	/// always throws.
	/// </summary>
	private int MaxPresets
	{
		get
		{
			if (_entitlementService.HasEntitlement<MaxNofPresetsEntitlement>())
			{
				return _entitlementService.GetEntitlement<MaxNofPresetsEntitlement>().Value;
			}

			return 0;
		}
	}

	public event EventHandler? PresetsChanged;

	public SharedPresetsService(IUserSettings userSettings, Func<IEnumerable<IPresetAction>> getActions,
		IAudioComponentManager audioComponentManager,
		IAudioComponentRegistry audioComponentRegistry,
		IEntitlementService entitlementService, INotificationService notificationService,
		IUsageTelemetry usageTelemetry, IOperationFailureTracker operationFailureTracker,
		PresetExecutionActivity? executionActivity = null)
	{
		_userSettings = userSettings;
		_getActions = getActions;
		_audioComponentManager = audioComponentManager;
		_audioComponentRegistry = audioComponentRegistry;
		_entitlementService = entitlementService;
		_notificationService = notificationService;
		_usageTelemetry = usageTelemetry;
		_operationFailureTracker = operationFailureTracker;
		_executionActivity = executionActivity;
	}

	public Preset[] GetPresets()
	{
		// Keys are joined with Path.Combine, so the separator follows the platform, and SavePreset
		// builds them the same way. Select is lazy, so Take stops after MaxPresets ids: a preset
		// past the limit is never parsed, and a typeless action inside it never throws.
		var presets = _userSettings.GetKeys("Presets")
			.Select(id =>
			{
				var presetKey = Path.Combine("Presets", id);
			var presetActionsKey = Path.Combine("Presets", id, "Actions");
				var actions = _userSettings.GetKeys(presetActionsKey)
					.Select(actionId => GetPresetActionSettings(id, actionId))
					.ToArray();
			var presetTriggersKey = Path.Combine("Presets", id, "Triggers");
				var triggers = _userSettings.GetKeys(presetTriggersKey)
					.Select(triggerId => GetPresetTriggerSettings(id, triggerId))
					.ToArray();

				return new Preset(id, _userSettings.GetValue(presetKey, "Name") ?? string.Empty,
					actions, triggers);
			})
			.Take(MaxPresets)
			.ToArray();

		return presets;
	}

	public Preset[] GetPresetsWithSoundControls()
	{
		// An action whose type has no provider yields null, fails the type test and is ignored
		// rather than throwing.
		return GetPresets()
			.Where(preset => preset.Actions.Any(actionSettings =>
				FindActionFor(actionSettings.Type) is ISoundControlPresetAction))
			.ToArray();
	}

	private PresetActionSettings GetPresetActionSettings(string presetId, string actionId)
	{
		var presetActionKey = Path.Combine(Path.Combine("Presets", presetId, "Actions"), actionId);
		var actionType = _userSettings.GetValue(presetActionKey, "Type");
		var sortOrderString = _userSettings.GetValue(presetActionKey, "Order");
		if (String.IsNullOrEmpty(actionType))
		{
			throw new InvalidOperationException(
				$"Preset action {actionId} in Preset {presetId} is missing a type.");
		}

		// A missing or non-numeric Order becomes 0, so such actions sort together with entries
		// whose Order is explicitly 0.
		var actionSettings = new PresetActionSettings(actionId, actionType,
			int.TryParse(sortOrderString, out var parsedOrder) ? parsedOrder : 0);

		var parametersKey = Path.Combine(presetActionKey, "Parameters");
		foreach (var parameterKeyName in _userSettings.GetKeys(parametersKey))
		{
			var fullParameterKey = Path.Combine(parametersKey, parameterKeyName);
			var parameterValue = _userSettings.GetValue(fullParameterKey, "Value");
			// Parameter keys without a Value are left out rather than stored as null.
			if (parameterValue != null)
			{
				actionSettings.Parameters[parameterKeyName] = parameterValue;
			}
		}

		return actionSettings;
	}

	private PresetTriggerSettings GetPresetTriggerSettings(string presetId, string triggerId)
	{
		var presetTriggerKey = Path.Combine(Path.Combine("Presets", presetId, "Triggers"), triggerId);
		var triggerType = _userSettings.GetValue(presetTriggerKey, "Type");
		if (string.IsNullOrEmpty(triggerType))
		{
			throw new InvalidOperationException(
				$"Preset trigger {triggerId} in Preset {presetId} is missing a type.");
		}

		var triggerSettings = new PresetTriggerSettings(triggerId, triggerType);

		var parametersKey = Path.Combine(presetTriggerKey, "Parameters");
		foreach (var parameterKeyName in _userSettings.GetKeys(parametersKey))
		{
			var fullParameterKey = Path.Combine(parametersKey, parameterKeyName);
			var parameterValue = _userSettings.GetValue(fullParameterKey, "Value");

			// Same rule as for actions: a parameter with no Value is skipped.
			if (parameterValue != null)
			{
				triggerSettings.Parameters[parameterKeyName] = parameterValue;
			}
		}

		return triggerSettings;
	}

	public void AddPreset(Preset preset)
	{
		// The count comes from GetPresets, which is already capped at MaxPresets. With a limit of
		// 3 and three stored presets, the fourth add throws here.
		if (GetPresets().Length >= MaxPresets)
		{
			throw new InvalidOperationException(
				$"Cannot add more than {MaxPresets} Preset(s). Please upgrade your license to create unlimited Presets.");
		}

		// Telemetry follows the save, so a save that throws sends nothing.
		SavePreset(preset);
		// Shapes, not values, per the privacy rule.
		_usageTelemetry.Track("presets", "created", PresetShape(preset));
	}

	public void UpdatePreset(Preset preset)
	{
		// No limit check is made here, so this writes even when the stored count is already at
		// MaxPresets.
		SavePreset(preset);
		// Shapes, not values, per the privacy rule.
		_usageTelemetry.Track("presets", "updated", PresetShape(preset));
	}

	private void SavePreset(Preset preset)
	{
		var presetKey = Path.Combine("Presets", preset.Id);
		_userSettings.SetValue(presetKey, "Name", preset.Name);

		var presetActionsKey = Path.Combine("Presets", preset.Id, "Actions");
		// Existing action keys are deleted first, so action ids absent from the new preset don't
		// remain under Actions.
		foreach (var keyName in _userSettings.GetKeys(presetActionsKey))
		{
			_userSettings.DeleteKey(presetActionsKey, keyName);
		}

		foreach (var actionSettings in preset.Actions)
		{
			var fullPresetActionKey = Path.Combine(presetActionsKey, actionSettings.Id);
			_userSettings.SetValue(fullPresetActionKey, "Type", actionSettings.Type);
			_userSettings.SetValue(fullPresetActionKey, "Order",
				actionSettings.Order.ToString());
			foreach (var parameter in actionSettings.Parameters)
			{
				var fullParameterKey = Path.Combine(fullPresetActionKey, "Parameters", parameter.Key);
				_userSettings.SetValue(fullParameterKey, "Value", parameter.Value);
			}
		}

		var presetTriggersKey = Path.Combine("Presets", preset.Id, "Triggers");
		// Triggers are replaced the same way as actions.
		foreach (var keyName in _userSettings.GetKeys(presetTriggersKey))
		{
			_userSettings.DeleteKey(presetTriggersKey, keyName);
		}

		foreach (var trigger in preset.Triggers)
		{
			var fullPresetTriggerKey = Path.Combine(presetTriggersKey, trigger.Id);
			_userSettings.SetValue(fullPresetTriggerKey, "Type", trigger.Type);
			foreach (var parameter in trigger.Parameters)
			{
				var fullParameterKey = Path.Combine(fullPresetTriggerKey, "Parameters", parameter.Key);
				_userSettings.SetValue(fullParameterKey, "Value", parameter.Value);
			}
		}

		// Listeners hear of the change only after every key is written.
		PresetsChanged?.Invoke(this, EventArgs.Empty);
		_notificationService.Notify(new PresetUpsertedNotification(preset));
	}

	public void RemovePreset(string id)
	{
		_userSettings.DeleteKey("Presets", id);
		PresetsChanged?.Invoke(this, EventArgs.Empty);
		_notificationService.Notify(new PresetDeletedNotification(id));
		// Deletion telemetry carries no shape, since the preset is not read before removal.
		_usageTelemetry.Track("presets", "deleted");
	}

	private IPresetAction? FindActionFor(string typeName)
	{
		// The factory is called on every lookup, and each action's Id is compared to the stored
		// Type, with the first match winning.
		return _getActions().FirstOrDefault(action => action.Id == typeName);
	}

	private IPresetAction GetActionFor(string typeName)
	{
		return FindActionFor(typeName) ?? throw new InvalidOperationException(
			$"No provider found for Preset action type '{typeName}'.");
	}

	public Task<PresetExecutionResult> ExecutePreset(Preset preset)
	{
		return ExecuteActions(preset, preset.Actions);
	}

	public Task<PresetExecutionResult> ExecuteSoundControls(Preset preset)
	{
		// Keeps only actions whose provider is a sound-control action, and builds the new preset
		// from the id, the name and those actions.
		var soundControlActions = preset.Actions.Where(actionSettings =>
			FindActionFor(actionSettings.Type) is ISoundControlPresetAction).ToArray();
		var soundControlPreset = new Preset(preset.Id, preset.Name, soundControlActions);
		return ExecuteActions(soundControlPreset, soundControlActions);
	}

	private async Task<PresetExecutionResult> ExecuteActions(Preset preset,
		IReadOnlyCollection<PresetActionSettings> actions)
	{
		// With no activity configured this is null, and the outer finally does nothing.
		var execution = _executionActivity?.Begin();
		try
		{
			var audioComponentIds = new List<string>();
			// The first pass gathers component ids without duplicates, keeping first-seen order:
			// actions naming A, B, then A give [A, B]. A type with no provider throws here, before
			// any component is acquired and outside the telemetry catch.
			foreach (var actionSetting in actions)
			{
				var action = GetActionFor(actionSetting.Type);
				if (action is IMultiComponentPresetAction multiAction)
				{
					foreach (var id in multiAction.GetAudioComponentIds(actionSetting))
					{
						if (!audioComponentIds.Contains(id)) audioComponentIds.Add(id);
					}
				}
				else if (action is IAudioComponentSpecificPresetAction specificAction)
				{
					var id = specificAction.GetAudioComponentId(actionSetting);
					if (!audioComponentIds.Contains(id)) audioComponentIds.Add(id);
				}
			}

			var audioComponents = new List<IAudioComponent>();
			try
			{
				foreach (var id in audioComponentIds)
				{
					// Ids with no registration are skipped silently, and the actions then run
					// without that component in the context.
					var registration = _audioComponentRegistry.FindRegistrationById(id);
					if (registration != null)
					{
						var acquiredComponent = await _audioComponentManager.AcquireAsync(registration, "PresetsService");
						// The component is added before connecting, so if StartConnecting throws,
						// the finally still releases it.
						audioComponents.Add(acquiredComponent);
						if (acquiredComponent.Status != AudioComponentStatus.Connected)
						{
							await acquiredComponent.StartConnecting(CancellationToken.None);
						}
					}
				}

				var context = new PresetExecutionContext(preset, audioComponents);

				var errors = new List<PresetActionError>();

				// OrderBy is stable, so actions with equal Order run in their listed order.
				foreach (var actionSetting in actions.OrderBy(a => a.Order))
				{
					var action = GetActionFor(actionSetting.Type);
					try
					{
						await action.Execute(context, actionSetting);
					}
					catch (Exception failure)
					{
						var error = new PresetActionError(action.DisplayName,
							action.Description, failure);
						errors.Add(error);
						// Surface the failure app-wide.
						_operationFailureTracker.ReportFailure(
							$"\"{preset.Name}\": {error.ActionDisplayName} failed - {error.Message}");
						// Otherwise the loop continues, and later actions still run after a
						// failure.
						if (action.StopPresetOnFailure)
						{
							break;
						}
					}
				}

				// Any recorded error makes telemetry report a partial failure, even when every
				// other action succeeded.
				var result = errors.Count == 0
					? PresetExecutionResult.Success
					: new PresetExecutionResult(errors);
				_usageTelemetry.Track("presets", "executed",
					ActionCountBucket(actions.Count),
					result: result.HasErrors ? "partial-failure" : "succeeded");
				return result;
			}
			catch
			{
				// Reached when acquiring, connecting or building the context throws. Exceptions
				// from an action's Execute are caught per action and do not reach here.
				_usageTelemetry.Track("presets", "executed",
					ActionCountBucket(actions.Count), result: "failed");
				throw;
			}
			finally
			{
				// Each acquired component is released once, under the same owner string used by
				// AcquireAsync.
				foreach (var acquiredComponent in audioComponents)
				{
					_audioComponentManager.Release(acquiredComponent.Id, "PresetsService");
				}
			}
		}
		finally
		{
			execution?.Dispose();
		}
	}

	private static string PresetShape(Preset preset)
	{
		return $"actions:{CountBucket(preset.Actions.Count)};triggers:{CountBucket(preset.Triggers.Count)}";
	}

	private static string ActionCountBucket(int count) => $"actions:{CountBucket(count)}";

	/// <summary>
	/// Buckets hide exact counts: 3 gives "2-4" and 7 gives "5+". PresetShape for 3 actions and no
	/// triggers therefore yields "actions:2-4;triggers:0".
	/// </summary>
	private static string CountBucket(int count) => count switch
	{
		0 => "0",
		1 => "1",
		<= 4 => "2-4",
		_ => "5+",
	};
}
