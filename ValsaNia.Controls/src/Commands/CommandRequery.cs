using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ValsaNia.Mac.Controls.Commands;

/// <summary>
/// The WPF side of the Mac controls' CommandRequery, for the ValsaNia.Mac.Controls view models this library compiles: each RelayCommand
/// re-raises CanExecuteChanged on WPF's CommandManager.RequerySuggested (a weak event, so the handler lives as long
/// as its command).
/// </summary>
public static class CommandRequery
{
    private static readonly ConditionalWeakTable<RelayCommand, EventHandler> Handlers = new();

    internal static void Register(RelayCommand command)
    {
        EventHandler handler = (_, _) => command.RaiseCanExecuteChanged();
        Handlers.Add(command, handler);
        CommandManager.RequerySuggested += handler;
    }

    public static void InvalidateRequerySuggested() => CommandManager.InvalidateRequerySuggested();
}
