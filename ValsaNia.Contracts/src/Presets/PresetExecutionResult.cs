/*
 * Collects a preset run's action errors; HasErrors is true once the list is non-empty, and Success
 * is one shared error-free instance.
 */
namespace ValsaNia.Contracts.Features.Presets;

public class PresetExecutionResult(IReadOnlyList<PresetActionError> errors)
{
    public IReadOnlyList<PresetActionError> Errors { get; } = errors;
    public bool HasErrors => Errors.Count > 0;

    public static readonly PresetExecutionResult Success = new([]);
}
