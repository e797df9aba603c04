/*
 * Describes where the desktop app keeps its data and logs. It places settings and secrets under
 * the data directory, chooses per-user folders by operating system, finds the enclosing macOS .app
 * bundle and creates the directories.
 */
namespace ValsaNia.Desktop.Platform;

internal sealed record DesktopPaths(string DataDirectory, string LogDirectory)
{
    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public string SecretsDirectory => Path.Combine(DataDirectory, "Secrets");

    public static string CurrentMacBundle()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory.Parent is not null && !directory.Name.EndsWith(".app", StringComparison.Ordinal)) directory = directory.Parent;
        // Reaching the root without a match means the app is not running from inside a bundle.
        if (!directory.Name.EndsWith(".app", StringComparison.Ordinal)) throw new IOException("Run the installed HiFi Control application to use this feature.");
        return directory.FullName;
    }

    public static DesktopPaths ForCurrentUser()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!OperatingSystem.IsMacOS())
        {
            // Every host other than macOS uses the local application data folder, created if
            // missing, and keeps its logs inside the data folder.
            var windowsData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ValsaNia");
            return new DesktopPaths(windowsData, Path.Combine(windowsData, "Logs"));
        }
        var data = Path.Combine(userProfile, "Library", "Application Support", "ValsaNia");
        return new DesktopPaths(data, Path.Combine(userProfile, "Library", "Logs", "ValsaNia"));
    }

    public void EnsureDirectories()
    {
        foreach (var directory in new[] { DataDirectory, LogDirectory })
        {
            Directory.CreateDirectory(directory);
            // On hosts other than Windows, both folders are limited to owner read, write and
            // execute, which is mode 700.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
