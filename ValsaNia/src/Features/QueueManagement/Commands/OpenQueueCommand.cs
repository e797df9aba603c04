/*
 * Declares the hotkey command that opens the queue view. It has a fixed Id, the settings key
 * "OpenQueueHotKey" and a default key combination, and it is listed under "Player controls".
 */
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.QueueManagement.Commands;

/// <summary>
/// Command to open the queue view.
/// </summary>
internal class OpenQueueCommand : IHotkeyCommand
{
    public string Id => "F1A2B3C4-D5E6-47F8-A9B0-C1D2E3F4A5B6";
    public string DisplayName => "Open Queue";
    public string Key => "OpenQueueHotKey";
    /// <summary>
    /// Each read of this property creates a new Hotkey instance.
    /// </summary>
    public Hotkey? DefaultHotkey => new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, 0x51); // Ctrl+Alt+Shift+Q
    public string CategoryDisplayName => "Player controls";
}
