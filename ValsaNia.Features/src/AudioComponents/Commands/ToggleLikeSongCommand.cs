/*
 * Declares the Toggle Like Current Song hotkey command in the Player controls group, with a fixed
 * identifier and settings key and no default binding.
 */
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class ToggleLikeSongCommand : IHotkeyCommand
{
    public string Id => "22523037-47FC-40CC-AD5C-7E3936624379";
    public string DisplayName => "Toggle Like Current Song";
    public string Key => "ToggleLikeSongHotKey";
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Player controls";
}
