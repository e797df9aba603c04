/*
 * Describes one hotkey-bindable command per Dirac preset. The preset value is built into both Id
 * and Key, so each preset gets its own command identity and hotkey slot. DefaultHotkey is never
 * assigned, so no preset has a default hotkey.
 */
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

internal class SelectDiracPresetCommand(string presetValue, string presetDisplayName) : IHotkeyCommand, IDynamicCommand
{
    public string PresetValue { get; } = presetValue;

    public string Id { get; } = $"SelectDiracPreset:{presetValue}";
    public string Key { get; } = $"SelectDiracPresetHotKey:{presetValue}";
    public string DisplayName { get; } = presetDisplayName;
    public Hotkey? DefaultHotkey { get; }
    public string CategoryDisplayName => "Dirac Live";
}
