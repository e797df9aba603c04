/*
 * Declares the amplifier volume-up hotkey command with a fixed identifier and settings key, in the
 * Amplifier controls group.
 */
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class TurnAmpVolumeUpCommand : IHotkeyCommand
{
    public string Id => "EFBEB741-46C5-4164-AE6C-CDE244BA9B72";
    public string Key => "TurnAmpVolumeUpHotKey";
    public string DisplayName => "Turn volume up";

    /// <summary>
    /// Bound by default to Windows+Alt+Control with Plus, matching the volume-down command's Minus.
    /// </summary>
    public Hotkey? DefaultHotkey => new(
        ModifierKeys.Windows | ModifierKeys.Alt | ModifierKeys.Control,
        DefaultHotkeyKeys.Plus
    );
    public string CategoryDisplayName => "Amplifier controls";
}
