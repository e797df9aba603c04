/*
 * Where a command was invoked from, such as a hotkey, the tray or startup.
 */
namespace ValsaNia.Contracts.Features.Commands;

public enum CommandInvocationSource
{
    UserInterface,
    Hotkey,
    SpecialInput,
    StreamDeck,
    SystemTray,
    Startup,
    Internal
}
