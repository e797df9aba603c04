/*
 * Stores, reads and resets per-command hotkey bindings in user settings, publishing a change
 * notification and a usage-telemetry event after each write. Commands come from the command
 * registry, filtered to hotkey commands; by default only commands the current user is entitled to
 * are visible, and a command with no matching entitlement counts as entitled. Reading falls back
 * to a command's default hotkey when nothing is stored, so resetting writes the default explicitly
 * instead of removing the setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using HotkeyConfigurationChanged = ValsaNia.Features.Hotkeys.Notifications.HotkeyConfigurationChanged;

namespace ValsaNia.Features.Hotkeys.Services;

class HotkeyConfigurationService : IHotkeyConfigurationService
{
	readonly IUserSettings _userSettings;
	readonly ICommandRegistry _commandRegistry;
	readonly INotificationService _notificationService;
	readonly IEntitlementService _entitlementService;
	readonly IUsageTelemetry _usageTelemetry;

	public HotkeyConfigurationService(
		IUserSettings userSettings,
		ICommandRegistry commandRegistry,
		INotificationService notificationService,
		IEntitlementService entitlementService,
		IUsageTelemetry usageTelemetry)
	{
		_userSettings = userSettings;
		_commandRegistry = commandRegistry;
		_notificationService = notificationService;
		_entitlementService = entitlementService;
		_usageTelemetry = usageTelemetry;
	}

	/// <summary>
	/// Any stored value other than exactly "False" reads as enabled.
	/// </summary>
	public bool AreHotkeysEnabled => _userSettings.GetValue("EnableHotkeys") != "False";

	public void SetHotkeysEnabled(bool enabled)
	{
		// Captured before writing, so telemetry fires only on a real change while the notification
		// is sent every time.
		var changed = AreHotkeysEnabled != enabled;
		_userSettings.SetValue("EnableHotkeys", enabled ? "True" : "False");
		_notificationService.Notify(new HotkeyConfigurationChanged());

		if (changed)
		{
			_usageTelemetry.Track("hotkeys", enabled ? "enabled" : "disabled", source: "UserInterface");
		}
	}

	public void UpdateBinding(string commandName, ModifierKeys modifiers, uint key)
	{
		// Single throws unless exactly one entitled hotkey command has this key, so non-entitled
		// commands cannot be bound here.
		var command = GetHotkeyCommands().Single(x => x.Key == commandName);
		var binding = new HotkeyBinding(command, modifiers, key, command.DisplayName, enabled: true);
		SaveBinding(commandName, binding);
		_notificationService.Notify(new HotkeyConfigurationChanged());
		_usageTelemetry.Track("hotkeys", "binding-set", CommandCategory(command));
	}

	public void ClearBinding(string commandName)
	{
		var command = GetHotkeyCommands().Single(x => x.Key == commandName);
		// Saves an explicit empty binding with no modifiers and a null key, rather than removing
		// the setting.
		var binding = new HotkeyBinding(command, ModifierKeys.None, null, command.DisplayName, enabled: true);
		SaveBinding(commandName, binding);
		_notificationService.Notify(new HotkeyConfigurationChanged());
		_usageTelemetry.Track("hotkeys", "binding-cleared", CommandCategory(command));
	}

	public void ResetToDefault(string commandName)
	{
		var command = GetHotkeyCommands().Single(x => x.Key == commandName);
		var defaultHotkey = command.DefaultHotkey;
		var modifiers = defaultHotkey?.Modifiers ?? ModifierKeys.None;
		// Null when the command has no default hotkey, which stores an empty binding.
		uint? key = defaultHotkey == null ? null : defaultHotkey.Key;
		var binding = new HotkeyBinding(command, modifiers, key, command.DisplayName, enabled: true);
		SaveBinding(commandName, binding);
		_notificationService.Notify(new HotkeyConfigurationChanged());
		_usageTelemetry.Track("hotkeys", "binding-reset", CommandCategory(command));
	}

	public void ResetAllToDefaults()
	{
		// Each reset notifies and tracks telemetry on its own, so N commands produce N
		// notifications and N telemetry events.
		foreach (var command in GetHotkeyCommands())
		{
			ResetToDefault(command.Key);
		}
	}

	public IReadOnlyList<HotkeyBinding> GetBindings() => GetBindingsInternal(entitledOnly: true);

	public IReadOnlyList<HotkeyBinding> GetAllBindingsIncludingNonEntitled() => GetBindingsInternal(entitledOnly: false);

	IReadOnlyList<HotkeyBinding> GetBindingsInternal(bool entitledOnly)
	{
		// Keyed by command key, so a repeated key keeps only the last command's binding.
		var bindings = new Dictionary<string, HotkeyBinding>();

		foreach (var command in entitledOnly ? GetHotkeyCommands() : GetAllHotkeyCommands())
		{
			var name = command.DisplayName;
			var settingKey = GetSettingKey(command.Key);

			var storedBinding = HotkeyBinding.Deserialize(_userSettings.GetValue("Hotkeys", settingKey));

			// A stored binding wins; otherwise the default hotkey is used, or else no modifiers
			// and a null key.
			var modifiers = storedBinding.HasValue ? storedBinding.Value.Item1 : command.DefaultHotkey?.Modifiers ?? ModifierKeys.None;
			var key = storedBinding.HasValue ? storedBinding.Value.Item2 : command.DefaultHotkey?.Key;

			// Passed as the binding's enabled flag, so the full listing marks non-entitled
			// commands as disabled.
			var isEntitled = IsEntitledTo(command);

			bindings[command.Key] = new HotkeyBinding(command, modifiers, key, name, isEntitled);
		}

		return bindings.Values.ToList().AsReadOnly();
	}

	void SaveBinding(string commandName, HotkeyBinding binding)
	{
		var settingKey = GetSettingKey(commandName);
		_userSettings.SetValue("Hotkeys", settingKey, binding.Serialize());
	}

	/// <summary>
	/// E.g. command key Foo is stored under Hotkey_Foo in the Hotkeys section.
	/// </summary>
	static string GetSettingKey(string commandName) => $"Hotkey_{commandName}";

	/// <summary>
	/// IsEntitledTo queries the entitlement service once for every hotkey command.
	/// </summary>
	IHotkeyCommand[] GetHotkeyCommands() => _commandRegistry.GetAllCommands()
		.OfType<IHotkeyCommand>()
		.Where(IsEntitledTo)
		.ToArray();

	IHotkeyCommand[] GetAllHotkeyCommands() => _commandRegistry.GetAllCommands()
		.OfType<IHotkeyCommand>()
		.ToArray();

	bool IsEntitledTo(IHotkeyCommand command)
	{
		var commandEntitlement = _entitlementService.GetEntitlementsOfCurrentUser()
			.OfType<CommandHotkeyEntitlement>()
			.FirstOrDefault(c => c.CommandKey == command.Key);
		// A command without a matching entitlement is allowed; only a matching entitlement whose
		// Value is false blocks it.
		return commandEntitlement?.Value ?? true;
	}

	/// <summary>
	/// Dynamic commands report as preset; other commands use their type name with every "Command"
	/// removed, e.g. OpenSettingsCommand gives OpenSettings.
	/// </summary>
	static string CommandCategory(IHotkeyCommand command) => command is IDynamicCommand
		? "preset"
		: command.GetType().Name.Replace("Command", string.Empty, StringComparison.Ordinal);
}
