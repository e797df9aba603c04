/*
 * Lists bindable commands, gets and sets a command id per virtual key code, and formats hotkey
 * text.
 */
namespace ValsaNia.Contracts.Features.Commands;

public interface IBindableCommandService
{
    IReadOnlyList<IBindableCommand> GetBindableCommands();
    string GetSpecialInputBinding(uint virtualKeyCode);
    void SetSpecialInputBinding(uint virtualKeyCode, string commandId);
    string GetHotkeyDisplayString(string commandId);
}
