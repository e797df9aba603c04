/*
 * Immutable key combination: modifier keys plus a key code, both fixed at construction.
 */
namespace ValsaNia.Features.Hotkeys.Services;

public class Hotkey(
    Contracts.Features.Commands.ModifierKeys modifiers,
    uint key)
{
    public Contracts.Features.Commands.ModifierKeys Modifiers { get; } = modifiers;
    public uint Key { get; } = key;
}
