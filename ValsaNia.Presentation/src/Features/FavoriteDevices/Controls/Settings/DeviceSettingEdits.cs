/*
 * Captures pending edits from setting view models and applies them over a freshly read settings
 * group. Only editable fields are tracked, and only enabled fields that differ from their saved
 * value count as edits.
 */
using System.Diagnostics.CodeAnalysis;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

public sealed class DeviceSettingEdits
{
    private readonly HashSet<string> editableFields;
    private readonly Dictionary<string, string> changes;

    public DeviceSettingEdits(IEnumerable<PluginDeviceSettingViewModel> fields)
    {
        var values = fields.Where(item => !item.IsReadOnly).ToArray();
        editableFields = values.Select(item => item.Id).ToHashSet();
        changes = values.Where(item => item.IsEnabled && item.HasChanges)
            .ToDictionary(item => item.Id, item => item.Value);
    }

    public IReadOnlyDictionary<string, string> MergeWith(DeviceSettingsGroup? current)
    {
        // Uses the same exclusion as IsReadOnly so the key sets can be compared; for example
        // editable {a, b}, edits {b: 2} and current {a: 1, b: 0} merge to {a: 1, b: 2}.
        Dictionary<string, string>? values = current?.Settings
            .Where(item => item.Kind is not (DeviceSettingKind.Information or DeviceSettingKind.Link))
            .ToDictionary(item => item.Id, item => item.Value);
        // A missing group or any added or removed field stops the merge instead of sending a
        // partial set.
        if (values is null || !editableFields.SetEquals(values.Keys))
            throw new InvalidOperationException("The available settings have changed. Reload before applying edits.");
        foreach ((string id, string value) in changes)
            values[id] = value;
        return values;
    }
}
