using System;

namespace ValsaNia.Contracts.Features.Hotkeys;

[Flags]
public enum ShortcutModifiers
{
    None = 0,
    /// <summary>
    /// Control is bit 0 and Alt is bit 1, the opposite of ModifierKeys. Command (8) is
    /// ModifierKeys.Windows there.
    /// </summary>
    Control = 1 << 0,
    Alt = 1 << 1,
    Shift = 1 << 2,
    Command = 1 << 3
}
