using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Infrastructure;

/// <summary>
/// The commands a user can bind to a key or a special input device (e.g. the Surface Dial's click), and their
/// bindings. A special input binding is a hotkey binding with the device's code (256 and above) as its key,
/// which HotkeysFeature dispatches on SpecialInputDevicePressed.
/// </summary>
internal sealed class BindableCommandService(ICommandRegistry commandRegistry, IHotkeyConfigurationService hotkeys) : IBindableCommandService
{
    public IReadOnlyList<IBindableCommand> GetBindableCommands() =>
        commandRegistry.GetAllCommands().OfType<IBindableCommand>().ToArray();

    // The callers (Surface Dial, Dirac presets) name a command by its Id; its binding is stored under its Key.
    public string? GetSpecialInputBinding(uint virtualKeyCode) =>
        hotkeys.GetBindings().FirstOrDefault(b => b.Key == virtualKeyCode)?.Command.Id;

    public void SetSpecialInputBinding(uint virtualKeyCode, string commandId)
    {
        // One command per device code: the code is taken from whichever command held it before ("" binds none).
        foreach (var previous in hotkeys.GetBindings().Where(b => b.Key == virtualKeyCode && b.Command.Id != commandId))
            hotkeys.ClearBinding(previous.Command.Key);

        if (hotkeys.GetBindings().FirstOrDefault(b => b.Command.Id == commandId) is { } binding)
            hotkeys.UpdateBinding(binding.Command.Key, ModifierKeys.None, virtualKeyCode);
    }

    public string GetHotkeyDisplayString(string commandId) =>
        hotkeys.GetBindings().FirstOrDefault(b => b.Command.Id == commandId)?.DisplayString ?? string.Empty;
}
