/*
 * Declares the Stop hotkey command under Player controls, with a fixed identifier and settings key
 * and no default key binding.
 */
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class StopPlaybackCommand : IHotkeyCommand
{
    public string Id => "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7";
    public string DisplayName => "Stop";
    public string Key => "StopPlaybackHotKey";
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Player controls";
}
