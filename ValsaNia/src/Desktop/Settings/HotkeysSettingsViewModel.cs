/*
 * Backs the settings page where global hotkeys are assigned to actions. Picking an action through
 * a row's Edit command or SelectedAction loads that action's stored gesture into the Key and
 * modifier fields. Save or Clear then writes through GlobalShortcutService and calls Refresh,
 * which rebuilds the row list and the status text. Every change ends with Changed(null) and
 * RefreshCommands, so bound views re-read all properties and the commands re-check whether they
 * can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Presentation;

namespace ValsaNia.Desktop.Settings;

/// <summary>
/// Holds the editable gesture in the key and four modifier fields, separate from the stored
/// bindings until Save is run.
/// </summary>
internal sealed class HotkeysSettingsViewModel : SettingsViewModel
{
    private readonly GlobalShortcutService shortcuts;

    private GlobalShortcutAction? selectedAction;
    IReadOnlyList<ShortcutSettingItem> bindings = [];
    string key = "F8";
    bool control;
    bool option;
    bool shift;
    bool command;
    /// <summary>
    /// Sorting by length first puts short names ahead of longer ones, so "A" comes before "F1" and
    /// "F1" before "F10".
    /// </summary>
    public string[] Keys { get; } = [.. MacGlobalShortcutBackend.KeyCodes.Keys.OrderBy(key => key.Length).ThenBy(key => key)];

    public HotkeysSettingsViewModel(GlobalShortcutService shortcuts)
    {
        this.shortcuts = shortcuts;
        // Save and Clear can run only while an action is selected, so the null-forgiving
        // SelectedAction is set whenever they execute.
        Save = Command(() =>
        {
            shortcuts.Save(SelectedAction!.Id, new(Key, Modifiers));
            Refresh();
            Message = "Saved";
        }, () => SelectedAction is not null);
        Clear = Command(() =>
        {
            // Saving a null gesture removes the binding for the action.
            shortcuts.Save(SelectedAction!.Id, null);
            Refresh();
            Message = "Shortcut cleared.";
        }, () => SelectedAction is not null);
        // Retry asks the service to refresh its own state first, so the rows and status read the
        // updated bindings and errors.
        Retry = Command(() =>
        {
            shortcuts.Refresh();
            Refresh();
        });
        Refresh();
    }

    public IReadOnlyList<GlobalShortcutAction> Actions => shortcuts.Actions;

    public IReadOnlyList<ShortcutSettingItem> Bindings => bindings;

    public bool IsEditing => SelectedAction is not null;

    /// <summary>
    /// Adds one symbol for each set modifier, always in the order Control, Alt, Shift, Command, and
    /// then the key; Control|Shift with "K" gives "⌃⇧K".
    /// </summary>
    internal static string FormatGesture(ShortcutGesture gesture)
    {
        var value = string.Empty;
        if (gesture.Modifiers.HasFlag(ShortcutModifiers.Control)) value += "⌃";
        if (gesture.Modifiers.HasFlag(ShortcutModifiers.Alt)) value += "⌥";
        if (gesture.Modifiers.HasFlag(ShortcutModifiers.Shift)) value += "⇧";
        if (gesture.Modifiers.HasFlag(ShortcutModifiers.Command)) value += "⌘";
        return value + gesture.Key;
    }

    public bool Enabled
    {
        get => shortcuts.Enabled;
        set
        {
            // If SetEnabled fails, the error text is shown and Enabled is raised again, so a bound
            // toggle reads back the service's real state instead of the value the user clicked.
            try
            {
                shortcuts.SetEnabled(value);
                Refresh();
            }
            catch (Exception error)
            {
                Message = error.Message;
                Changed(nameof(Enabled));
            }
        }
    }

    public GlobalShortcutAction? SelectedAction
    {
        get => selectedAction;
        set
        {
            // Set returns false when the same action is chosen again, so edits in progress are
            // kept in that case.
            if (!Set(ref selectedAction, value)) return;
            var gesture = shortcuts.GetBindings().FirstOrDefault(binding => binding.ActionId == value?.Id)?.Gesture;
            // With no stored gesture, or with no selection, the editor falls back to F8 with
            // Control and Alt.
            key = gesture?.Key ?? "F8";
            var modifiers = gesture?.Modifiers ?? ShortcutModifiers.Control | ShortcutModifiers.Alt;
            // The backing fields are written directly, and the single Changed(null) that follows
            // raises all the properties at once.
            control = modifiers.HasFlag(ShortcutModifiers.Control);
            option = modifiers.HasFlag(ShortcutModifiers.Alt);
            shift = modifiers.HasFlag(ShortcutModifiers.Shift);
            command = modifiers.HasFlag(ShortcutModifiers.Command);
            Changed(null);
            RefreshCommands();
        }
    }
    public string Key { get => key; set => Set(ref key, value); }
    public bool Control { get => control; set => Set(ref control, value); }
    public bool Option { get => option; set => Set(ref option, value); }
    public bool Shift { get => shift; set => Set(ref shift, value); }
    public bool CommandKey { get => command; set => Set(ref command, value); }
    ShortcutModifiers Modifiers => (Control ? ShortcutModifiers.Control : 0) | (Option ? ShortcutModifiers.Alt : 0) |
        (Shift ? ShortcutModifiers.Shift : 0) | (CommandKey ? ShortcutModifiers.Command : 0);
    /// <summary>
    /// A service read error takes precedence over everything else, then the selected action's
    /// registration error, then whether a binding exists.
    /// </summary>
    public string RegistrationStatus => shortcuts.ReadError ?? SelectedAction switch
    {
        not null =>
            shortcuts.Errors.GetValueOrDefault(SelectedAction.Id) ??
            (shortcuts.GetBindings().Any(binding => binding.ActionId == SelectedAction.Id)
                ? Enabled ? "Shortcut registered." : "Shortcut saved; global hotkeys are off."
                : "No shortcut assigned."),
        _ => "Select an action to assign a shortcut."
    };
    public ICommand Save { get; }
    public ICommand Clear { get; }
    public ICommand Retry { get; }

    /// <summary>
    /// Rows are reused by Id, so each row keeps its Edit command and instance across refreshes,
    /// while every row's Shortcut text is recomputed from the stored bindings. Duplicate ids in the
    /// rows or the bindings would make ToDictionary throw.
    /// </summary>
    public void Refresh()
    {
        var existing = bindings.ToDictionary(row => row.Id);
        var loaded = shortcuts.GetBindings().ToDictionary(binding => binding.ActionId, binding => binding.Gesture);
        var next = Actions.Select(action =>
            existing.GetValueOrDefault(action.Id) ??
            new(action.Id, action.Name, new ActionCommand(() => SelectedAction = Actions.FirstOrDefault(item => item.Id == action.Id))))
            .ToArray();
        foreach (var row in next)
            row.Shortcut = loaded.TryGetValue(row.Id, out var gesture) ? FormatGesture(gesture) : "Not assigned";
        // The list reference is replaced only when the row sequence differs, so an unchanged list
        // is not rebuilt in bound views.
        if (!bindings.SequenceEqual(next)) bindings = next;
        Changed(null);
        RefreshCommands();
    }
}

internal sealed class ShortcutSettingItem(string id, string name, ICommand edit) : ObservableModel
{
    string shortcut = "Not assigned";

    public string Id { get; } = id;
    public string Name { get; } = name;
    public ICommand Edit { get; } = edit;
    public string Shortcut { get => shortcut; set => Set(ref shortcut, value); }
}
