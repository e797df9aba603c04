/*
 * Keeps global keyboard shortcuts as a JSON array of bindings in user settings and mirrors them
 * into native registrations through a backend. Callers supply the available actions with
 * SetActions, and Save, SetEnabled and SetActions each end by calling Refresh. Refresh disposes
 * every registration and rebuilds them from the stored bindings, so settings stay the single
 * source of truth. A damaged stored value is reported through ReadError rather than thrown, and
 * per-action registration failures are collected in Errors. The service owns the backend and
 * disposes it with itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.Settings;

namespace ValsaNia.Features.Hotkeys.Services;

/// <summary>
/// Stores shortcuts in user settings and keeps native registrations aligned with the current action set.
/// </summary>
public sealed class GlobalShortcutService : IDisposable
{
    private const string SettingsKey = "GlobalShortcuts.v1";
    private readonly IUserSettings settings;
    private readonly IGlobalShortcutBackend backend;
    private readonly Dictionary<string, IDisposable> registrations = new();
    private IReadOnlyList<GlobalShortcutAction> actions = Array.Empty<GlobalShortcutAction>();

    public GlobalShortcutService(IUserSettings settings, IGlobalShortcutBackend backend)
    {
        this.settings = settings;
        this.backend = backend;
        Errors = new Dictionary<string, string>();
    }

    public Dictionary<string, string> Errors { get; }

    /// <summary>
    /// Anything other than the exact string "False" counts as enabled, including a missing setting;
    /// SetEnabled writes bool.ToString(), so it stores "True" or "False".
    /// </summary>
    public bool Enabled => settings.GetValue(nameof(InternalUserSettingKeys.EnableHotkeys)) is not "False";

    public IReadOnlyList<GlobalShortcutAction> Actions => actions;

    public string? ReadError { get; private set; }

    public IReadOnlyList<GlobalShortcutBinding> GetBindings()
    {
        try
        {
            var bindings = System.Text.Json.JsonSerializer.Deserialize<GlobalShortcutBinding[]>(settings.GetValue(SettingsKey) ?? "[]") ?? Array.Empty<GlobalShortcutBinding>();
            // One invalid entry rejects the whole array by jumping to the catch below, so
            // partially valid data is never used.
            if (bindings.Any(binding => binding is null || string.IsNullOrWhiteSpace(binding.ActionId) || binding.Gesture is null || string.IsNullOrWhiteSpace(binding.Gesture.Key)))
            {
                throw new System.Text.Json.JsonException();
            }
            ReadError = null;
            // If an action id appears twice, only its last entry is kept.
            return bindings
                .GroupBy(binding => binding.ActionId)
                .Select(group => group.Last())
                .ToArray();
        }
        catch (System.Text.Json.JsonException)
        {
            // Because an empty list is returned here, a later Save rebuilds the array from scratch
            // and overwrites the damaged value.
            ReadError = "Saved shortcuts could not be read. Assign a shortcut to replace the damaged shortcut settings.";
            return Array.Empty<GlobalShortcutBinding>();
        }
    }

    public void SetActions(IReadOnlyList<GlobalShortcutAction> available)
    {
        actions = available;
        Refresh();
    }

    public void SetEnabled(bool enabled)
    {
        settings.SetValue(nameof(InternalUserSettingKeys.EnableHotkeys), enabled.ToString());
        Refresh();
    }

    public void Save(string actionId, ShortcutGesture? gesture)
    {
        if (!actions.Any(action => action.Id == actionId))
        {
            throw new ArgumentException("This shortcut action is no longer available.");
        }

        // The list excludes this action's current binding, so passing a null gesture clears it and
        // reassigning its own gesture is not seen as a conflict.
        var bindings = GetBindings().Where(binding => binding.ActionId != actionId).ToList();
        if (gesture is not null)
        {
            // Rejects a gesture with no modifier or with any modifier bit above the lowest four.
            if (gesture.Modifiers == ShortcutModifiers.None || ((int)gesture.Modifiers & ~0xF) != 0)
            {
                throw new ArgumentException("Choose at least one modifier key.");
            }
            if (bindings.Any(binding => binding.Gesture == gesture))
            {
                throw new InvalidOperationException("This combination is already assigned to another HiFi Control action.");
            }
            // Settings are re-read here because the list above no longer holds this action's saved
            // gesture; the probe runs only when the gesture is new for this action.
            if (Enabled && GetBindings().FirstOrDefault(binding => binding.ActionId == actionId)?.Gesture != gesture)
            {
                // Registering with an empty callback and disposing at once tests that the backend
                // accepts the gesture, so a rejected one throws before anything is saved.
                backend.Register(gesture, () => { }).Dispose();
            }
            bindings.Add(new(actionId, gesture));
        }

        settings.SetValue(SettingsKey, System.Text.Json.JsonSerializer.Serialize(bindings));
        Refresh();
    }

    public void Refresh()
    {
        foreach (var registration in registrations.Values)
        {
            registration.Dispose();
        }
        registrations.Clear();
        Errors.Clear();

        if (!Enabled)
        {
            // Disabled shortcuts leave nothing registered, since the loop above has already
            // released them.
            return;
        }

        foreach (var binding in GetBindings())
        {
            var action = actions.FirstOrDefault(item => item.Id == binding.ActionId);
            if (action is null)
            {
                // Bindings for actions not in the current set stay stored but are not registered.
                continue;
            }

            try
            {
                // CanExecute is checked each time the shortcut fires, not at registration.
                registrations[binding.ActionId] = backend.Register(
                    binding.Gesture,
                    () => { if (action.CanExecute()) action.Execute(); });
            }
            catch (Exception ex)
            {
                // A failure affects only this action; the loop keeps registering the rest.
                Errors[binding.ActionId] = ex.Message;
            }
        }
    }

    public void Dispose()
    {
        foreach (var registration in registrations.Values)
        {
            registration.Dispose();
        }
        registrations.Clear();
        backend.Dispose();
    }
}
