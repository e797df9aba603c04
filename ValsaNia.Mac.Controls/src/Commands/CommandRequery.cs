/*
 * Keeps weak references to every RelayCommand and, on request, raises CanExecuteChanged on each
 * live one from the UI thread. Any number of InvalidateRequerySuggested calls made before the
 * posted refresh runs collapse into one refresh.
 */
namespace ValsaNia.Mac.Controls.Commands;

using Avalonia.Threading;

public static class CommandRequery
{
    private static bool _refreshPending;
    internal static void Register(RelayCommand command)
    {
        lock (Commands)
        {
            // Dead references are pruned on each registration, so the list does not grow with
            // collected commands.
            Commands.RemoveAll(reference => !reference.TryGetTarget(out _));
            Commands.Add(new WeakReference<RelayCommand>(command));
        }
    }

    private static readonly List<WeakReference<RelayCommand>> Commands = new();
    public static void InvalidateRequerySuggested()
    {
        lock (Commands)
        {
            if (_refreshPending)
            {
                return;
            }

            _refreshPending = true;
        }

        Dispatcher.UIThread.Post(RefreshCommands);
    }

    private static void RefreshCommands()
    {
        RelayCommand[] commands;
        lock (Commands)
        {
            // Cleared before the snapshot, so an invalidation raised during this refresh posts
            // another one.
            _refreshPending = false;
            Commands.RemoveAll(reference => !reference.TryGetTarget(out _));
            commands = Commands
                .Select(reference => reference.TryGetTarget(out var command) ? command : null)
                .OfType<RelayCommand>()
                .ToArray();
        }

        // Handlers run outside the lock on a copied array, so they may create commands without
        // changing the list being iterated.
        foreach (var command in commands)
        {
            command.RaiseCanExecuteChanged();
        }
    }
}
