/*
 * Selects, by id, which component is controlled for a component type.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IControlledAudioComponentSelectionService
{
    Task SelectAsync(AudioComponentType componentType, string componentId);
}
