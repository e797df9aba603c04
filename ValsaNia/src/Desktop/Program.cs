/*
 * Prepares the user's data folders and claims a single-instance lock there; if another instance
 * holds it, asks that instance to activate and exits. Preparation failures are kept in
 * StartupError instead of stopping launch, and the coordinator is released once the desktop
 * lifetime returns.
 */
using System;
using Avalonia;
using ValsaNia.Mac.Controls.Typography;

namespace ValsaNia.Desktop;

/// <summary>Launches HiFi Control on the classic Avalonia desktop lifetime.</summary>
internal static class Program
{
    internal static Platform.SingleInstanceCoordinator? Instance { get; private set; }
    internal static string? StartupError { get; private set; }
    internal static Platform.DesktopPaths Paths { get; private set; } = Platform.DesktopPaths.ForCurrentUser();

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            Paths.EnsureDirectories();
            Instance = new Platform.SingleInstanceCoordinator(Paths.DataDirectory);
            if (!Instance.TryAcquire())
            {
                // Main is synchronous, so this blocks until the running instance is signalled,
                // then returns without building any UI.
                Instance.ActivateExistingAsync().GetAwaiter().GetResult();
                Instance.Dispose();
                Instance = null;
                return;
            }
        }
        catch (Exception exception)
        {
            StartupError = "HiFi Control could not prepare its data folder or contact the running app. Close any existing preview and try again.";
            // Only the exception's type name is printed, not its message.
            Console.Error.WriteLine($"Startup preparation failed ({exception.GetType().Name}).");
            Instance?.Dispose();
            Instance = null;
        }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs even if the desktop lifetime throws, so the instance claim is always released.
            Instance?.Dispose();
            Instance = null;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithValsaNiaFonts()
            .LogToTrace();
}
