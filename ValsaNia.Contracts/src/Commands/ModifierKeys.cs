using System;

namespace ValsaNia.Contracts.Features.Commands;

/// <summary>
/// Keyboard modifier keys that can be combined with a key press to form a hotkey
/// </summary>
[Flags]
public enum ModifierKeys
{
    None = 0,
    /// <summary>
    /// Alt is bit 0 and Control is bit 1, so Control|Shift is 6. ShortcutModifiers swaps these
    /// bits, so convert between the two enums by flag name, never by casting the number.
    /// </summary>
    Control = 1 << 1,
    Alt = 1 << 0,
    Shift = 1 << 2,
    /// <summary>The platform key: the Windows logo key, Command on a Mac.</summary>
    Windows = 1 << 3
}
