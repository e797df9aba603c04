/*
 * Hands a URL or path to the operating system shell, which opens it with the default handler.
 * Process.Start runs synchronously, so the returned task is already complete.
 */
using System.Diagnostics;

namespace ValsaNia.Desktop.Platform;

internal static class DesktopLinks
{
    public static Task OpenAsync(string destination)
    {
        Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
