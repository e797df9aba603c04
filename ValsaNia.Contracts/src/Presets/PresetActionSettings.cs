/*
 * Stores one configured action by id, type and order.
 */
namespace ValsaNia.Contracts.Features.Presets;

public sealed class PresetActionSettings(
    string id,
    string type,
    int order)
{
    public string Id { get; set; } = id;
    public string Type { get; set; } = type;
    public int Order { get; set; } = order;
    /// <summary>
    /// Readonly only fixes the reference: entries can still be added or changed.
    /// </summary>
    public readonly Dictionary<string, string> Parameters = [];
}
