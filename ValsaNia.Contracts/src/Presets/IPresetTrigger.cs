/*
 * Describes a preset trigger type by id, name, description and category; it is single-instance by
 * default.
 */
namespace ValsaNia.Contracts.Features.Presets;

public interface IPresetTrigger
{
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    string Category { get; }

    bool AllowMultipleInstances => false;
}
