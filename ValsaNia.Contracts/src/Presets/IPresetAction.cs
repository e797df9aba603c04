namespace ValsaNia.Contracts.Features.Presets;

/// <summary>
/// Defines the contract for all preset actions.
/// </summary>
public interface IPresetAction
{
    /// <summary>
    /// Identifies the action type; stored preset actions refer to it through their Type value.
    /// </summary>
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    string Category { get; }

    /// <summary>
    /// Executes the action for the specified preset.
    /// </summary>
    Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings);

    /// <summary>
    /// Indicates whether multiple instances of this action are allowed.
    /// </summary>
    bool AllowMultipleInstances => false;

    /// <summary>
    /// Indicates whether an execution of the preset should be stopped if this action fails.
    /// </summary>
    bool StopPresetOnFailure => false;
}
