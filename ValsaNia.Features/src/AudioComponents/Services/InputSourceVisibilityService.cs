/*
 * Keeps, for each audio component, the set of hidden input source ids as a JSON string array in
 * user settings, under a key built from the component id. On read, a missing, empty, malformed or
 * literal-null value gives an empty set.
 */
using System.Text.Json;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.AudioComponents.Services;

internal class InputSourceVisibilityService(IUserSettings userSettings) : IInputSourceVisibilityService
{
    public HashSet<string> GetHiddenSourceIds(string audioComponentId)
    {
        var raw = userSettings.GetValue(SettingsKey(audioComponentId));
        if (string.IsNullOrEmpty(raw))
        {
            return [];
        }

        try
        {
            var ids = JsonSerializer.Deserialize<List<string>>(raw);
            // Duplicate ids in the stored array collapse into one set entry.
            return ids?.ToHashSet() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public void SetHiddenSourceIds(string audioComponentId, IEnumerable<string> hiddenSourceIds)
    {
        userSettings.SetValue(SettingsKey(audioComponentId), JsonSerializer.Serialize(hiddenSourceIds.ToList()));
    }

    private static string SettingsKey(string audioComponentId) => $"InputSources_{audioComponentId}_HiddenSources";
}
