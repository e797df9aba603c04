/*
 * Reads and writes a component's hidden source ids as a JSON string array in user settings. Get
 * and Set build the key with the same helper, so a value written by Set is what Get reads back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Per-audio-component persistence of hidden source ids, stored as a JSON array
/// under <c>InputSources_{audioComponentId}_HiddenSources</c> in
/// <see cref="IUserSettings"/>.
/// </summary>
internal class InputSourceVisibilityService : IInputSourceVisibilityService
{
    private readonly IUserSettings _userSettings;

    public InputSourceVisibilityService(IUserSettings userSettings)
    {
        _userSettings = userSettings;
    }

    public HashSet<string> GetHiddenSourceIds(string audioComponentId)
    {
        string settingsKey = SettingsKey(audioComponentId);
        string? json = _userSettings.GetValue(settingsKey);

        // A missing or empty setting means no sources are hidden.
        if (string.IsNullOrEmpty(json))
        {
            return new HashSet<string>();
        }

        try
        {
            List<string>? stored = JsonSerializer.Deserialize<List<string>>(json);
            // Deserialize yields null for a stored JSON null, hence the fallback; duplicate ids
            // collapse into one set entry.
            return stored?.ToHashSet() ?? new HashSet<string>();
        }
        catch (JsonException)
        {
            // Corrupt JSON in persisted settings — degrade gracefully instead
            // of bringing down item load.
            return new HashSet<string>();
        }
    }

    public void SetHiddenSourceIds(string audioComponentId, IEnumerable<string> hiddenSourceIds)
    {
        string settingsKey = SettingsKey(audioComponentId);
        // Replaces the whole stored list rather than merging with ids already saved.
        string json = JsonSerializer.Serialize(hiddenSourceIds.ToList());
        _userSettings.SetValue(settingsKey, json);
    }

    /// <summary>
    /// For example, id "mic1" gives "InputSources_mic1_HiddenSources".
    /// </summary>
    private static string SettingsKey(string audioComponentId)
        => $"InputSources_{audioComponentId}_HiddenSources";
}
