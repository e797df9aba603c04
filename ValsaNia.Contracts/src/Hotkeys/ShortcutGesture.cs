namespace ValsaNia.Contracts.Features.Hotkeys;

/// <summary>
/// A single physical shortcut: a key plus held modifiers.
/// </summary>
public sealed record ShortcutGesture(string Key, ShortcutModifiers Modifiers);
