/*
 * Rotates among controllers of one audio component type, up or down, as SelectionDirection gives.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;
internal interface IAudioComponentControllerRotator
{
    Task RotateControllersAsync(AudioComponentType componentType, SelectionDirection direction);
}
public enum SelectionDirection
{
    Up,
    Down
}
