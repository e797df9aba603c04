/*
 * Holds a named preset and copies the passed action and trigger arrays into its own new lists.
 */
namespace ValsaNia.Contracts.Features.Presets;

public sealed class Preset(
    string id,
    string name,
    PresetActionSettings[] actions,
    PresetTriggerSettings[]? triggers = null)
{
    public string Id { get; set; } = id;
    public string Name { get; set; } = name;
    public List<PresetActionSettings> Actions { get; } = [.. actions];
    /// <summary>
    /// A null trigger array becomes an empty list.
    /// </summary>
    public List<PresetTriggerSettings> Triggers { get; } = [.. triggers ?? []];
}
