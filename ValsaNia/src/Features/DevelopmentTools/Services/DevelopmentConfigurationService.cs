/*
 * Saves and restores named development configurations, each a folder under the configurations
 * directory holding a JSON snapshot of a current-user registry key tree. CreateAsync validates the
 * name, snapshots the registry into a hidden temporary folder, passes that folder to notification
 * handlers, then swaps it into place, so a failed create leaves the previous folder intact.
 * ApplyAsync reads the snapshot, converts every value before touching the registry, then deletes
 * and rebuilds the key tree and notifies handlers with the source folder. Dot-prefixed folders are
 * left out of listings, which keeps the temporary and backup folders hidden.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using ValsaNia.Contracts.Features.DevelopmentTools.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.DevelopmentTools.Services;

internal sealed class DevelopmentConfigurationService : IDevelopmentConfigurationService
{
    private const string RegistrySnapshotFileName = "registry.json";
    /// <summary>
    /// Used only when writing. Reading uses default options, which match because neither changes
    /// property naming. Enum kinds are stored as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly INotificationService _notificationService;
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; every read, delete and create in this class happens at or
    /// under it.
    /// </summary>
    private readonly string _registryKeyPath;

    public DevelopmentConfigurationService(INotificationService notificationService)
        : this(notificationService,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaNia", "DevelopmentConfigurations"),
            @"SOFTWARE\ValsaNia")
    {
    }

    /// <summary>
    /// Lets the folder and registry path be overridden, while the public constructor uses local app
    /// data and SOFTWARE\ValsaNia.
    /// </summary>
    internal DevelopmentConfigurationService(
        INotificationService notificationService,
        string configurationsDirectory,
        string registryKeyPath)
    {
        _notificationService = notificationService;
        ConfigurationsDirectory = configurationsDirectory;
        _registryKeyPath = registryKeyPath;
    }

    public string ConfigurationsDirectory { get; }

    public IReadOnlyList<string> GetConfigurationNames()
    {
        // A missing folder means nothing has been created yet, so an empty list is returned
        // instead of an exception.
        if (!Directory.Exists(ConfigurationsDirectory))
        {
            return [];
        }

        // Dot-prefixed names are skipped so the .tmp and .bak folders used during create never
        // appear; the sort ignores case, e.g. "beta" comes before "Gamma".
        return Directory.GetDirectories(ConfigurationsDirectory)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name) && !name.StartsWith('.'))
            .Select(name => name!)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public async Task CreateAsync(string name)
    {
        name = ValidateName(name);
        // Must exist before the temporary folder can be created inside it.
        Directory.CreateDirectory(ConfigurationsDirectory);

        // Kept in the same parent so the later move is a rename within one folder; the leading dot
        // hides it from GetConfigurationNames.
        var temporaryDirectory = Path.Combine(ConfigurationsDirectory, $".{Guid.NewGuid():N}.tmp");
        Directory.CreateDirectory(temporaryDirectory);

        try
        {
            ExportRegistry(Path.Combine(temporaryDirectory, RegistrySnapshotFileName));
            // Handlers receive the temporary folder, so anything they write there becomes part of
            // the configuration when the swap succeeds.
            await _notificationService.Notify(new CreateDevelopmentConfigurationNotification(name, temporaryDirectory));

            ReplaceConfigurationDirectory(temporaryDirectory, Path.Combine(ConfigurationsDirectory, name));
        }
        finally
        {
            // The folder is still present only if export, notification or the swap failed before
            // the move; this removes the partial snapshot.
            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, recursive: true);
            }
        }
    }

    public async Task ApplyAsync(string name)
    {
        // Uses the same normalisation as create, so " dev " applies the folder named "dev".
        name = ValidateName(name);
        var sourceDirectory = Path.Combine(ConfigurationsDirectory, name);
        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException($"Development configuration '{name}' does not exist.");
        }

        // The registry is restored before handlers are notified, so they run against the applied
        // registry state.
        ImportRegistry(Path.Combine(sourceDirectory, RegistrySnapshotFileName));
        await _notificationService.Notify(new ApplyDevelopmentConfigurationNotification(name, sourceDirectory));
    }

    /// <summary>
    /// Trims the name, then rejects empty names, names over 80 characters and folder-unsafe names;
    /// the trimmed result is used directly as the folder name.
    /// </summary>
    private static string ValidateName(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Enter a configuration name.", nameof(name));
        }

        if (trimmed.Length > 80)
        {
            throw new ArgumentException("Configuration names cannot exceed 80 characters.", nameof(name));
        }

        // Rejects "." and "..", names ending in a dot, and any character the file system forbids
        // in a file name.
        if (trimmed is "." or ".." || trimmed.EndsWith('.') || trimmed.EndsWith(' ') || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("The configuration name contains characters that cannot be used in a folder name.", nameof(name));
        }

        return trimmed;
    }

    private static void ReplaceConfigurationDirectory(string source, string destination)
    {
        // The backup sits beside the destination with a dot prefix and a random suffix, e.g.
        // .dev.<guid>.bak, so it is hidden from listing and does not clash with other names.
        var backup = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.bak");
        var destinationExists = Directory.Exists(destination);

        if (destinationExists)
        {
            // The old configuration is moved aside rather than deleted so it can be put back if
            // moving the new one in fails.
            Directory.Move(destination, backup);
        }

        try
        {
            Directory.Move(source, destination);
            if (destinationExists)
            {
                Directory.Delete(backup, recursive: true);
            }
        }
        catch
        {
            // Rollback: remove whatever reached the destination, then move the backup back so the
            // previous configuration is in place again.
            if (Directory.Exists(destination))
            {
                Directory.Delete(destination, recursive: true);
            }

            if (destinationExists && Directory.Exists(backup))
            {
                Directory.Move(backup, destination);
            }

            // Rethrown after the rollback; the caller's finally block still removes the temporary
            // folder.
            throw;
        }
    }

    private void ExportRegistry(string filePath)
    {
        // OpenSubKey opens the key read-only and returns null when it is missing; KeyExists
        // records this so apply can leave the tree deleted.
        using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
        var snapshot = new RegistrySnapshot
        {
            KeyExists = key is not null
        };

        if (key is not null)
        {
            // An empty relative path stands for the root key itself.
            ReadRegistryKey(key, "", snapshot.Keys);
        }

        File.WriteAllText(filePath, JsonSerializer.Serialize(snapshot, JsonOptions));
    }

    private static void ReadRegistryKey(RegistryKey key, string relativePath, ICollection<RegistryKeySnapshot> keys)
    {
        // Every key is added even when it has no values, so apply recreates empty keys too;
        // parents always precede their children in the list.
        var keySnapshot = new RegistryKeySnapshot { Path = relativePath };
        foreach (var valueName in key.GetValueNames())
        {
            var kind = key.GetValueKind(valueName);
            // DoNotExpandEnvironmentNames keeps ExpandString data as stored, e.g. %TEMP% stays
            // literal instead of becoming a real path.
            var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            keySnapshot.Values.Add(new RegistryValueSnapshot
            {
                Name = valueName,
                Kind = kind,
                Data = SerializeRegistryValue(value, kind)
            });
        }
        keys.Add(keySnapshot);

        foreach (var subkeyName in key.GetSubKeyNames())
        {
            // A subkey that opens as null is skipped together with its whole subtree.
            using var subkey = key.OpenSubKey(subkeyName);
            if (subkey is not null)
            {
                // Paths are relative to the root, e.g. "A" and then "A\B" for a nested subkey B.
                var subkeyPath = relativePath.Length == 0 ? subkeyName : $"{relativePath}\\{subkeyName}";
                ReadRegistryKey(subkey, subkeyPath, keys);
            }
        }
    }

    /// <summary>
    /// Stores every value as a string: bytes as Base64, multi-strings as a JSON array and numbers
    /// in invariant culture; any other kind falls back to ToString.
    /// </summary>
    private static string SerializeRegistryValue(object? value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.None or RegistryValueKind.Binary => Convert.ToBase64String(value as byte[] ?? []),
        RegistryValueKind.MultiString => JsonSerializer.Serialize(value as string[] ?? []),
        RegistryValueKind.DWord => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    private void ImportRegistry(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new InvalidDataException("The configuration does not contain a registry snapshot.");
        }

        // A JSON null literal deserializes to null and is rejected here; a snapshot without a
        // Version field gets the default of 1.
        var snapshot = JsonSerializer.Deserialize<RegistrySnapshot>(File.ReadAllText(filePath))
            ?? throw new InvalidDataException("The registry snapshot is empty.");
        if (snapshot.Version != 1)
        {
            throw new InvalidDataException($"Registry snapshot version {snapshot.Version} is not supported.");
        }

        // All paths and values are parsed first, so malformed data throws before the existing
        // registry tree is deleted.
        var keys = snapshot.Keys.Select(key => new ParsedRegistryKey(
            ValidateRegistryPath(key.Path),
            key.Values.Select(value => new ParsedRegistryValue(
                value.Name,
                value.Kind,
                DeserializeRegistryValue(value.Data, value.Kind))).ToArray())).ToArray();

        // The whole tree is removed first so keys and values absent from the snapshot do not
        // survive the apply.
        Registry.CurrentUser.DeleteSubKeyTree(_registryKeyPath, throwOnMissingSubKey: false);
        // A snapshot taken while the key was missing restores that state by leaving the key
        // deleted.
        if (!snapshot.KeyExists)
        {
            return;
        }

        foreach (var key in keys)
        {
            // An empty path maps to the root key; "A\B" becomes SOFTWARE\ValsaNia\A\B under the
            // default root.
            var fullPath = key.Path.Length == 0 ? _registryKeyPath : $"{_registryKeyPath}\\{key.Path}";
            // CreateSubKey opens an existing key writable or creates it, along with any missing
            // parents.
            using var registryKey = Registry.CurrentUser.CreateSubKey(fullPath);
            foreach (var value in key.Values)
            {
                registryKey.SetValue(value.Name, value.Value, value.Kind);
            }
        }
    }

    /// <summary>
    /// Rejects rooted paths and any "." or ".." segment, e.g. "A\..\B" throws; all other paths are
    /// returned unchanged.
    /// </summary>
    private static string ValidateRegistryPath(string path)
    {
        if (Path.IsPathRooted(path) || path.Split('\\').Any(segment => segment is "." or ".."))
        {
            throw new InvalidDataException($"Registry snapshot contains an invalid key path: '{path}'.");
        }

        return path;
    }

    /// <summary>
    /// Reverses SerializeRegistryValue for the listed kinds; any other kind throws, so a snapshot
    /// containing it cannot be applied.
    /// </summary>
    private static object DeserializeRegistryValue(string data, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.None or RegistryValueKind.Binary => Convert.FromBase64String(data),
        RegistryValueKind.String or RegistryValueKind.ExpandString => data,
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(data) ?? [],
        RegistryValueKind.DWord => int.Parse(data, NumberStyles.Integer, CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(data, NumberStyles.Integer, CultureInfo.InvariantCulture),
        _ => throw new InvalidDataException($"Registry value kind '{kind}' is not supported.")
    };

    /// <summary>
    /// Root of registry.json; import accepts only Version 1.
    /// </summary>
    private sealed class RegistrySnapshot
    {
        public bool KeyExists { get; init; }
        public int Version { get; init; } = 1;
        public List<RegistryKeySnapshot> Keys { get; init; } = [];
    }

    private sealed class RegistryKeySnapshot
    {
        /// <summary>
        /// Backslash-separated path relative to the root key; empty for the root itself.
        /// </summary>
        public string Path { get; init; } = "";
        public List<RegistryValueSnapshot> Values { get; init; } = [];
    }

    private sealed class RegistryValueSnapshot
    {
        public RegistryValueKind Kind { get; init; }
        public string Name { get; init; } = "";
        public string Data { get; init; } = "";
    }

    /// <summary>
    /// Parsed forms carry typed values ready to pass to SetValue.
    /// </summary>
    private sealed record ParsedRegistryKey(string Path, IReadOnlyList<ParsedRegistryValue> Values);

    private sealed record ParsedRegistryValue(
        string Name,
        RegistryValueKind Kind,
        object Value);
}
