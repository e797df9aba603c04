/*
 * Gives a preset run its preset and the available audio components, indexed by component id.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features.Presets;

public class PresetExecutionContext(
    Preset preset,
    IEnumerable<IAudioComponent> audioComponents
)
{
    public Preset Preset { get; } = preset;
    /// <summary>
    /// ToDictionary throws ArgumentException if two components share an Id.
    /// </summary>
    public ReadOnlyDictionary<string, IAudioComponent> Components { get; } = new(
    audioComponents.ToDictionary(
        c => c.Id
    ));
}
