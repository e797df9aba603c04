/*
 * Declares the amplifier volume-down hotkey command with a fixed identifier and settings key, in
 * the Amplifier controls group.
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
    /// Bound by default to Windows+Alt+Control with Minus, matching the volume-up command's Plus.
    /// </summary>
    public Hotkey? DefaultHotkey => new(
        ModifierKeys.Windows | ModifierKeys.Alt | ModifierKeys.Control,
        DefaultHotkeyKeys.Minus
    );
    public string CategoryDisplayName => "Amplifier controls";
}
