using System.Globalization;
using System.Windows.Input;
using ValsaNia.Contracts.Features.Hotkeys;
using ModifierKeys = ValsaNia.Contracts.Features.Commands.ModifierKeys;

namespace ValsaNia.Features.Hotkeys.Services;

/// <summary>
/// A hotkey command with the key combination bound to it (none when Key is null). Stored in the user
/// settings as "modifiers|virtual-key", e.g. "6|112".
/// </summary>
public sealed class HotkeyBinding(IHotkeyCommand command, ModifierKeys modifiers, uint? key, string displayName, bool enabled)
{
    public IHotkeyCommand Command { get; } = command;
    public ModifierKeys Modifiers { get; } = modifiers;
    public uint? Key { get; } = key;
    public string DisplayName { get; } = displayName;
    public bool IsEntitled { get; } = enabled;
    public string CategoryDisplayName => Command.CategoryDisplayName;
    public bool HasHotkey => Key is not null;

    public string DisplayString
    {
        get
        {
            if (Key is null)
                return string.Empty;

            var parts = new List<string>();
            if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            parts.Add(KeyInterop.KeyFromVirtualKey((int)Key.Value).ToString());
            return string.Join("+", parts);
        }
    }

    public string Serialize() =>
        string.Create(CultureInfo.InvariantCulture, $"{(int)Modifiers}|{Key}");

    public static (ModifierKeys Modifiers, uint? Key)? Deserialize(string? stored)
    {
        var parts = stored?.Split('|');
        if (parts is not { Length: 2 } || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var modifiers))
            return null;

        uint? key = uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var k) ? k : null;
        return ((ModifierKeys)modifiers, key);
    }
}
