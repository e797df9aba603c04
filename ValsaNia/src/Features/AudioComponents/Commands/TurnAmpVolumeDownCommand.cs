/*
 * Declares the hotkey command for turning amplifier volume down; it has no handler in this file.
 */
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class TurnAmpVolumeDownCommand : IHotkeyCommand
{
    public string Id => "9D612C1E-A033-4CFB-BB75-95F32BE8C28B";
    public string DisplayName => "Turn volume down";
    public string Key => "TurnAmpVolumeDownHotKey";
    /// <summary>
    /// Unlike the player commands, this one ships with a default binding: Control, Alt and Shift
    /// together with key code 189.
    /// </summary>
    public Hotkey? DefaultHotkey => new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, 189);
    public string CategoryDisplayName => "Amplifier controls";
}
