/*
 * Reads hotkey bindings with or without non-entitled ones, edits, resets or clears one binding by
 * command name, and enables or disables hotkeys.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Features.Hotkeys.Services;

internal interface IHotkeyConfigurationService
{
    IReadOnlyList<HotkeyBinding> GetBindings();
    IReadOnlyList<HotkeyBinding> GetAllBindingsIncludingNonEntitled();
    void UpdateBinding(string commandName, ModifierKeys modifiers, uint key);
    void ResetToDefault(string commandName);
    void ClearBinding(string commandName);
    void ResetAllToDefaults();

    bool AreHotkeysEnabled { get; }
    
    void SetHotkeysEnabled(bool enabled);
}
