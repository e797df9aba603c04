using System.Text.Json;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Lists local folders and playable audio files for the file browser and keeps the favourite folders.
/// </summary>
internal sealed class FileBrowserService(IUserSettings userSettings)
{
    private const string FavoritesPath = "MediaBrowser/Favorites";
    private const string FavoriteFoldersSetting = "Folders";

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".wav", ".m4a", ".aac", ".wma", ".ogg", ".opus", ".aif", ".aiff"
    };

    public static string HomePath => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string HomeDisplayName => "Home";

    public static string ComputerDisplayName => "This PC";

    /// <summary>
    /// File names differ by case only on file systems other than Windows.
    /// </summary>
    public static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static bool IsShellPath(string? path) =>
        path is not null && path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for a bare UNC computer such as \\nas, which lists shares rather than folders.
    /// </summary>
    public static bool IsNetworkComputerPath(string? path) =>
        path is not null && path.StartsWith(@"\\", StringComparison.Ordinal)
        && path.TrimEnd('\\').Length > 2 && path.TrimEnd('\\').IndexOf('\\', 2) < 0;

    public static bool IsSupportedAudioFile(string path) => AudioExtensions.Contains(Path.GetExtension(path));

    public static bool TryNormalizeDirectoryPath(string path, out string normalizedPath, out string? error)
    {
        normalizedPath = string.Empty;
        error = null;
        // Whitespace is trimmed before quotes, so a pasted quoted path such as "D:\Music" is
        // accepted. Whitespace inside the quotes is kept.
        string trimmed = path.Trim().Trim('"');
        try
        {
            // Relative input resolves against the current directory. An empty or blank string
            // throws ArgumentException here and gets the invalid-path message.
            string fullPath = Path.GetFullPath(trimmed);
            string root = Path.GetPathRoot(fullPath) ?? string.Empty;
            // A root keeps its separator: "C:\" stays "C:\" and "/" stays "/". "C:\Music\" becomes
            // "C:\Music".
            fullPath = fullPath.Length > root.Length ? Path.TrimEndingDirectorySeparator(fullPath) : fullPath;
            if (!Directory.Exists(fullPath))
            {
                error = $"The folder '{trimmed}' does not exist.";
                return false;
            }

            normalizedPath = fullPath;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // The message quotes the input as typed, not the resolved full path.
            error = $"'{trimmed}' is not a valid folder path.";
            return false;
        }
    }

    /// <summary>
    /// The user's own folders that exist, then This PC and Network.
    /// </summary>
    public IReadOnlyList<FileBrowserEntry> GetHomeEntries()
    {
        var entries = new List<FileBrowserEntry>();
        foreach (Environment.SpecialFolder folder in new[]
                 {
                     Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments,
                     Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos
                 })
        {
            string path = Environment.GetFolderPath(folder);
            // Special folders can be unset, which gives an empty path, or can point at the same
            // folder. Empty paths and repeats are skipped.
            if (path.Length > 0 && Directory.Exists(path) && !entries.Any(e => string.Equals(e.FullPath, path, PathComparison)))
                entries.Add(CreateDirectoryEntry(new DirectoryInfo(path)));
        }

        // Downloads has no special-folder value, so it is built from the profile path and not
        // checked against the folders above.
        string downloads = Path.Combine(HomePath, "Downloads");
        if (Directory.Exists(downloads))
            entries.Add(CreateDirectoryEntry(new DirectoryInfo(downloads)));

        // Browse matches these shell: paths case-insensitively, so both places must keep the same
        // text.
        entries.Add(new FileBrowserEntry("shell:ThisPC", ComputerDisplayName, true, false, null, null, "System folder",
            Kind: FileBrowserEntryKind.ThisPc));
        entries.Add(new FileBrowserEntry("shell:Network", "Network", true, false, null, null, "System folder",
            Kind: FileBrowserEntryKind.Network));
        return entries;
    }

    /// <summary>
    /// The ready fixed, removable, optical and network drives.
    /// </summary>
    public IReadOnlyList<FileBrowserEntry> GetThisPcEntries()
    {
        var entries = new List<FileBrowserEntry>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                // Readiness is checked first. A drive that is not ready is skipped before its
                // label is read.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network or DriveType.CDRom))
                    continue;
                // A label equal to the name would repeat it. Label "Data" on "D:\" gives "Data
                // (D:\)".
                string name = string.IsNullOrWhiteSpace(drive.VolumeLabel) || drive.VolumeLabel == drive.Name
                    ? drive.Name
                    : $"{drive.VolumeLabel} ({drive.Name})";
                entries.Add(new FileBrowserEntry(drive.RootDirectory.FullName, name, true, true, null, null, "Drive"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive that cannot be queried is left out.
            }
        }
        return entries;
    }

    public FileBrowserResult Browse(string path)
    {
        if (string.Equals(path, "shell:ThisPC", StringComparison.OrdinalIgnoreCase))
            return new FileBrowserResult(GetThisPcEntries());
        // No network discovery runs here; the view adds the known audio devices itself.
        if (string.Equals(path, "shell:Network", StringComparison.OrdinalIgnoreCase))
            return new FileBrowserResult([]);
        // This Computer and Network are matched first, so only other shell: paths and bare UNC
        // computers get this message.
        if (IsShellPath(path) || IsNetworkComputerPath(path))
            return new FileBrowserResult([], "This location cannot be listed on this system.");

        try
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
                return new FileBrowserResult([], $"The folder '{path}' does not exist.");

            var folders = new List<FileBrowserEntry>();
            var files = new List<FileBrowserEntry>();
            foreach (FileSystemInfo item in directory.EnumerateFileSystemInfos())
            {
                // Both hidden-attribute entries and dot-prefixed names are skipped, which covers
                // hidden items on Windows and on Unix-like systems.
                if (item.Attributes.HasFlag(FileAttributes.Hidden) || item.Name.StartsWith('.'))
                    continue;
                if (item is DirectoryInfo folder)
                    folders.Add(CreateDirectoryEntry(folder));
                else if (item is FileInfo file && IsSupportedAudioFile(file.FullName))
                    files.Add(new FileBrowserEntry(file.FullName, file.Name, false, false, file.LastWriteTime, file.Length,
                        file.Extension.TrimStart('.').ToUpperInvariant()));
            }

            // Folders always come before files, and each group is sorted by name ignoring case in
            // the current culture.
            return new FileBrowserResult(folders.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .Concat(files.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)).ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Enumeration is lazy and can fail partway through. Entries gathered before the
            // failure are dropped, and only the message is returned.
            return new FileBrowserResult([], ex.Message);
        }
    }

    /// <summary>
    /// A supported audio file itself, or the supported audio files directly inside a folder, by name.
    /// </summary>
    public IReadOnlyList<string> GetPlayableFiles(string path)
    {
        // Only a single file is made a full path. A folder lists its direct files without
        // recursion and skips dot-prefixed names only.
        if (File.Exists(path))
            return IsSupportedAudioFile(path) ? [Path.GetFullPath(path)] : [];
        if (!Directory.Exists(path))
            return [];
        return Directory.EnumerateFiles(path)
            .Where(file => IsSupportedAudioFile(file) && !Path.GetFileName(file).StartsWith('.'))
            .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Stored favourites that no longer exist are hidden here but stay in the settings.
    /// </summary>
    public IReadOnlyList<FileBrowserEntry> GetFavoriteEntries() =>
        GetFavoriteFolders()
            .Where(Directory.Exists)
            .Select(path => CreateDirectoryEntry(new DirectoryInfo(path)) with { IsFavoriteShortcut = true })
            .ToList();

    public bool IsFavoriteFolder(string path) =>
        GetFavoriteFolders().Contains(Path.TrimEndingDirectorySeparator(path), PathComparer);

    public void AddFavoriteFolder(string path)
    {
        List<string> folders = GetFavoriteFolders();
        // Trimming the separator makes "D:\Music\" and "D:\Music" the same favourite. Case is
        // ignored only on Windows.
        string folder = Path.TrimEndingDirectorySeparator(path);
        if (folders.Contains(folder, PathComparer))
            return;
        folders.Add(folder);
        SaveFavoriteFolders(folders);
    }

    public void RemoveFavoriteFolder(string path)
    {
        List<string> folders = GetFavoriteFolders();
        string folder = Path.TrimEndingDirectorySeparator(path);
        // Every stored copy that matches is removed, and settings are written only when something
        // was removed.
        if (folders.RemoveAll(item => string.Equals(item, folder, PathComparison)) > 0)
            SaveFavoriteFolders(folders);
    }

    private List<string> GetFavoriteFolders()
    {
        string json = userSettings.GetValue(FavoritesPath, FavoriteFoldersSetting);
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            // A JSON null gives an empty list, and blank entries are dropped. The next save
            // overwrites a value that could not be read.
            return JsonSerializer.Deserialize<List<string>>(json)?.Where(item => !string.IsNullOrWhiteSpace(item)).ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void SaveFavoriteFolders(List<string> folders) =>
        userSettings.SetValue(FavoritesPath, FavoriteFoldersSetting, JsonSerializer.Serialize(folders));

    private static FileBrowserEntry CreateDirectoryEntry(DirectoryInfo directory) =>
        new(directory.FullName, directory.Name, true, false, directory.LastWriteTime, null, "Folder");
}
