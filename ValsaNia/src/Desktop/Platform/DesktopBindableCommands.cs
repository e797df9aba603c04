/*
 * Lists the registered commands that can be bound and shows a command's keyboard shortcut as a
 * string of symbols, reading the bindings from the global shortcut service. Special input devices
 * are not supported: lookups return null and setting a binding throws.
 */
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopBindableCommands(ICommandRegistry registry, GlobalShortcutService shortcuts)
    : IBindableCommandService
{
    private readonly ICommandRegistry registry = registry;
    private readonly GlobalShortcutService shortcuts = shortcuts;

    public IReadOnlyList<IBindableCommand> GetBindableCommands() => registry.GetAllCommands().OfType<IBindableCommand>().ToArray();

    public string? GetSpecialInputBinding(uint virtualKeyCode) => null;

    public void SetSpecialInputBinding(uint virtualKeyCode, string commandId) => throw new PlatformNotSupportedException("Special input devices are not supported by this host.");

    public string GetHotkeyDisplayString(string commandId)
    {
        // Shortcut bindings refer to commands by their id prefixed with "command:". The first
        // match wins, and a command with no binding gets an empty string.
        var gesture = shortcuts.GetBindings().FirstOrDefault(binding => binding.ActionId == "command:" + commandId)?.Gesture;
        if (gesture is null) return "";
        // Modifier symbols come in a fixed order (Control, Alt, Shift, Command) and are followed
        // by the key's text, so Control+Shift with key K gives "⌃⇧K".
        return (gesture.Modifiers.HasFlag(ShortcutModifiers.Control) ? "⌃" : "") +
               (gesture.Modifiers.HasFlag(ShortcutModifiers.Alt) ? "⌥" : "") +
               (gesture.Modifiers.HasFlag(ShortcutModifiers.Shift) ? "⇧" : "") +
               (gesture.Modifiers.HasFlag(ShortcutModifiers.Command) ? "⌘" : "") + gesture.Key;
    }
}
