using System.Text.Json;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// User settings kept in one JSON file as keys (paths such as "FavoriteDevices/abc") holding named
/// string values. Every change is written to disk at once through a temporary file.
/// </summary>
internal sealed class JsonUserSettings : IAtomicUserSettings
{
    private readonly string file;
    private readonly object gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> keys;
    private bool deferWrites;

    public event UserSettingChangedEvent? OnUserSettingChanged;

    /// <summary>
    /// Set when the file could not be read and the settings started empty; the damaged file is
    /// kept beside the new one.
    /// </summary>
    public string? RecoveryMessage { get; }

    public JsonUserSettings(string file)
    {
        this.file = file;
        keys = new(StringComparer.Ordinal);
        if (!File.Exists(file)) return;
        try
        {
            keys = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))
                ?? keys;
        }
        catch (JsonException)
        {
            var kept = file + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Move(file, kept);
            RecoveryMessage = $"Your settings file could not be read, so HiFi Control started with default settings. The damaged file was kept as {Path.GetFileName(kept)}.";
        }
    }

    private static string Key(string path) => path.Replace('\\', '/').Trim('/');

    public string GetValue(string name) => GetValue("", name);

    public string GetValue(string path, string name)
    {
        lock (gate)
            return keys.TryGetValue(Key(path), out var values) && values.TryGetValue(name, out var value) ? value : null!;
    }

    public void SetValue(string name, string value) => SetValue("", name, value);

    public void SetValue(string path, string name, string value)
    {
        bool raise;
        lock (gate)
        {
            var key = Key(path);
            if (!keys.TryGetValue(key, out var values)) keys[key] = values = new(StringComparer.Ordinal);
            values[name] = value;
            raise = !deferWrites;
            Save();
        }
        // Raised outside the lock so listeners may read settings; atomic updates raise nothing.
        if (raise) OnUserSettingChanged?.Invoke(name, value);
    }

    /// <summary>
    /// Names of the keys directly below the path, in the order they were first written.
    /// </summary>
    public string[] GetKeys(string path)
    {
        var prefix = Key(path);
        prefix = prefix.Length == 0 ? "" : prefix + "/";
        lock (gate)
            return keys.Keys.Where(key => key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(key => key[prefix.Length..].Split('/')[0])
                .Distinct()
                .ToArray();
    }

    /// <summary>
    /// Removes the key below the path together with everything under it.
    /// </summary>
    public void DeleteKey(string path, string name)
    {
        var target = Key(Path.Combine(path, name));
        lock (gate)
        {
            foreach (var key in keys.Keys.Where(key => key == target || key.StartsWith(target + "/", StringComparison.Ordinal)).ToArray())
                keys.Remove(key);
            Save();
        }
    }

    public void UpdateAtomically(Action update)
    {
        lock (gate)
        {
            var outer = deferWrites;
            deferWrites = true;
            try { update(); }
            finally { deferWrites = outer; }
            Save();
        }
    }

    private void Save()
    {
        if (deferWrites) return;
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, file, overwrite: true);
    }
}
