/*
 * Stores one configured trigger by id and type, with string parameters in a readonly, initially
 * empty dictionary.
 */
namespace ValsaNia.Contracts.Features.Presets;

public sealed class PresetTriggerSettings(
    string id,
    string type)
{
    public string Id { get; set; } = id;
    public string Type { get; set; } = type;
    public readonly Dictionary<string, string> Parameters = [];
}
